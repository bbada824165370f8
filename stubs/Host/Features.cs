// Stand-in for the host's feature tree: each feature keeps its type, name and what it was made
// from; the document replays them in order on a rebuild.
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace OblaRo.StandIn.Host
{
    public class HostFeature : Feature
    {
        public readonly HostDoc Doc;
        public string TypeName;
        public string Name { get; set; }
        public object Specific;
        public HostFeature Owner;
        public readonly List<HostFeature> Parents = new List<HostFeature>();
        public bool Suppressed;
        public int ErrorCode;

        public HostFeature(HostDoc doc, string typeName, string name, object specific = null)
        {
            Doc = doc;
            TypeName = typeName;
            Name = name;
            Specific = specific;
        }

        private List<HostFeature> Subs => Doc.Features.Where(f => f.Owner == this).ToList();

        public object GetNextFeature()
        {
            if (Owner != null) return null;
            var top = Doc.Features.Where(f => f.Owner == null).ToList();
            int i = top.IndexOf(this);
            return i >= 0 && i + 1 < top.Count ? top[i + 1] : null;
        }

        public object GetFirstSubFeature() => Subs.FirstOrDefault();

        public object GetNextSubFeature()
        {
            if (Owner == null) return null;
            var siblings = Owner.Subs;
            int i = siblings.IndexOf(this);
            return i + 1 < siblings.Count ? siblings[i + 1] : null;
        }

        public string GetTypeName2() => TypeName;
        public object GetSpecificFeature2() => Specific ?? this;
        /// <summary>
        /// IsWarning is always false here, while SOLIDWORKS sets it when the returned code is only
        /// a warning.
        /// </summary>
        public int GetErrorCode2(out bool IsWarning) { IsWarning = false; return ErrorCode; }
        public object GetParents() => Parents.Count == 0 ? null : Parents.Cast<object>().ToArray();
        /// <summary>
        /// Mark is ignored here, while SOLIDWORKS keeps it on the selection for the next
        /// feature-creation call to read.
        /// </summary>
        public bool Select2(bool Append, int Mark) => Doc.Select(this, Append);
        public bool IsSuppressed() => Suppressed;
        public virtual object GetDefinition() => null;
        public virtual bool ModifyDefinition(object Definition, object TopDoc, object Component) => false;
        public virtual object GetFirstDisplayDimension() => null;
        public virtual object GetNextDisplayDimension(object DisplayDimension) => null;
    }

    /// <summary>A reference plane: its transform's rotation rows are the plane's x, y and normal.</summary>
    public sealed class RefPlane : IRefPlane
    {
        public RefPlane(Transform transform) { Transform = transform; }
        public MathTransform Transform { get; }
        public double[] Normal => new[] { ((Transform)Transform).Data[6], ((Transform)Transform).Data[7], ((Transform)Transform).Data[8] };
    }
}
