// Stand-in for the host's drawings: sheets with a size and scale, views of a model in the
// standard orientations with a scale, a position and an outline from the model's box, notes,
// and the model's dimensions shown in a view.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OblaRo.StandIn.Host
{
    public class HostDrawing : HostDoc, IDrawingDoc
    {
        public readonly List<HostSheet> Sheets = new List<HostSheet>();
        public HostView2D ActiveDrawingView;

        public HostDrawing(HostApp app) : base(app) { }
        public override swDocumentTypes_e Type => swDocumentTypes_e.swDocDRAWING;
        public override string NativeExtension => ".SLDDRW";
        public override double[] ModelBox() => null;

        /// <summary>
        /// Always the first sheet, so new views and notes all land there; in SolidWorks the current
        /// sheet is whichever sheet is active.
        /// </summary>
        public HostSheet Current => Sheets.Count > 0 ? Sheets[0] : null;
        public object GetSheetNames() => Sheets.Select(s => s.Name).ToArray();
        public ISheet Sheet(string Name) => Sheets.FirstOrDefault(s => s.Name == Name);

        public object CreateDrawViewFromModelView3(string ModelName, string ViewName, double X, double Y, double Z)
        {
            var model = App.Find(ModelName) ?? (System.IO.File.Exists(ModelName) ? App.Load(ModelName) : null);
            if (Current == null || model == null || model is HostDrawing || HostView.NamedView(ViewName) == null) return null;
            int n = Current.Views.Count + 1;
            var view = new HostView2D(this, "Drawing View" + n, ViewName, model.Path, Current.Scale, X, Y);
            Current.Views.Add(view);
            Dirty = true;
            return view;
        }

        public bool ActivateView(string ViewName)
        {
            ActiveDrawingView = string.IsNullOrEmpty(ViewName) ? null : Current?.Views.FirstOrDefault(v => v.Name == ViewName);
            return string.IsNullOrEmpty(ViewName) || ActiveDrawingView != null;
        }

        public object InsertNote(string Text)
        {
            if (Current == null) return null;
            var note = new HostNote(Text);
            (ActiveDrawingView?.Notes ?? Current.Notes).Add(note);
            Dirty = true;
            return note;
        }

        /// <summary>Each view of a part shows the part's dimensions.</summary>
        public object InsertModelDimensions(bool AllViews)
        {
            var added = new List<object>();
            foreach (var view in Sheets.SelectMany(s => s.Views).Where(v => AllViews || v == ActiveDrawingView))
                if (view.Model is HostPart part && !view.ShowsDimensions)
                {
                    view.ShowsDimensions = true;
                    added.AddRange(view.Dimensions);
                }
            Dirty |= added.Count > 0;
            return added.ToArray();
        }
    }

    public sealed class HostSheet : ISheet
    {
        public readonly string Name;
        public readonly double Width, Height, Scale;
        public readonly List<HostView2D> Views = new List<HostView2D>();
        public readonly List<HostNote> Notes = new List<HostNote>();

        public HostSheet(string name, double width, double height, double scale) { Name = name; Width = width; Height = height; Scale = scale; }
        public string GetName() => Name;
        public object GetProperties2() => new[] { 0, 0, 1, 1 / Scale, 0, Width, Height };
        public object GetViews() => Views.Cast<object>().ToArray();
        public object GetNotes() => Notes.Cast<object>().ToArray();
    }

    public sealed class HostView2D : IView
    {
        private readonly HostDrawing _drawing;
        public readonly string Name, Orientation, ModelPath;
        public double ScaleDecimal { get; set; }
        public double X, Y;
        public bool ShowsDimensions;
        public readonly List<HostNote> Notes = new List<HostNote>();

        public HostView2D(HostDrawing drawing, string name, string orientation, string modelPath, double scale, double x, double y)
        {
            _drawing = drawing; Name = name; Orientation = orientation; ModelPath = modelPath; ScaleDecimal = scale; X = x; Y = y;
        }

        public HostDoc Model => _drawing.App.Find(ModelPath) ?? _drawing.App.Load(ModelPath);
        public string GetName2() => Name;
        public string GetOrientationName() => Orientation;
        public string GetReferencedModelName() => ModelPath;
        public object Position { get => new[] { X, Y }; set { var p = (double[])value; X = p[0]; Y = p[1]; } }

        /// <summary>The model's box seen in the view's orientation, at its scale, around its position.</summary>
        public object GetOutline()
        {
            var box = Model.ModelBox() ?? new double[6];
            var turn = HostView.NamedView(Orientation);
            var corners = new[] { box[0], box[3] }.SelectMany(x => new[] { box[1], box[4] }.SelectMany(y => new[] { box[2], box[5] }.Select(z => new[] { x, y, z }))).ToList();
            var right = corners.Select(c => Geo.Dot(c, new[] { turn.Data[0], turn.Data[1], turn.Data[2] })).ToList();
            var up = corners.Select(c => Geo.Dot(c, new[] { turn.Data[3], turn.Data[4], turn.Data[5] })).ToList();
            double w = (right.Max() - right.Min()) * ScaleDecimal, h = (up.Max() - up.Min()) * ScaleDecimal;
            return new[] { X - w / 2, Y - h / 2, X + w / 2, Y + h / 2 };
        }

        public List<object> Dimensions => ShowsDimensions && Model is HostPart part
            ? part.Features.SelectMany(HostPart.Dimensions).Select(d => (object)d.Display).ToList() : new List<object>();
        public object GetDisplayDimensions() => Dimensions.ToArray();
        public object GetNotes() => Notes.Cast<object>().ToArray();
    }

    public sealed class HostNote : INote
    {
        private readonly string _text;
        private double _x, _y;
        public HostNote(string text) { _text = text; }
        public string GetText() => _text;
        public object GetTextPoint2() => new[] { _x, _y, 0 };
        public bool SetTextPoint(double X, double Y, double Z) { _x = X; _y = Y; return true; }
    }
}
