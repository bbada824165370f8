// Stand-in for the CAD host's interop types: the interfaces, event delegates and members that the
// add-in calls, each written from its calls. The stand-in host (stubs/Host) implements them.
using System;

namespace SolidWorks.Interop.sldworks
{
    public delegate int DSldWorksEvents_ActiveDocChangeNotifyEventHandler();
    public delegate int DSldWorksEvents_FileNewNotify2EventHandler(object NewDoc, int DocType, string TemplateName);
    public delegate int DSldWorksEvents_FileOpenNotify2EventHandler(string FileName);
    public delegate int DModelDocEvents_NewSelectionNotifyEventHandler();
    public delegate int DModelDocEvents_RegenPostNotifyEventHandler();
    public delegate int DModelDocEvents_DestroyNotify2EventHandler(int DestroyType);

    public interface ISldWorks
    {
        IModelDoc2 IActiveDoc2 { get; }
        object GetDocuments();
        object GetOpenDocumentByName(string DocumentName);
        ModelDoc2 ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors);
        void CloseDoc(string Name);
        IMathUtility GetMathUtility();
        object GetOpenDocSpec(string FileName);
        ModelDoc2 OpenDoc7(object Specification);
        string GetUserPreferenceStringValue(int UserPreferenceValue);
        object NewDocument(string TemplateName, int PaperSize, double Width, double Height);
    }

    public interface SldWorks : ISldWorks
    {
        bool SetAddinCallbackInfo2(int ModuleHandle, object AddinCallbacks, int Cookie);
        TaskpaneView CreateTaskpaneView3(object BitmapPaths, string ToolTip);
        event DSldWorksEvents_ActiveDocChangeNotifyEventHandler ActiveDocChangeNotify;
        event DSldWorksEvents_FileNewNotify2EventHandler FileNewNotify2;
        event DSldWorksEvents_FileOpenNotify2EventHandler FileOpenNotify2;
    }

    public interface TaskpaneView
    {
        bool DisplayWindowFromHandlex64(long Handle);
        bool ShowView();
        bool DeleteView();
    }

    public interface IDocumentSpecification
    {
        int DocumentType { get; set; }
        bool Silent { get; set; }
        bool ReadOnly { get; set; }
        bool Visible { get; set; }
        int Error { get; }
        int Warning { get; }
    }

    public interface IModelDoc2
    {
        int GetType();
        string GetTitle();
        string GetPathName();
        bool GetSaveFlag();
        bool IsOpenedReadOnly();
        bool Visible { get; set; }
        bool Save3(int Options, ref int Errors, ref int Warnings);
        IModelDocExtension Extension { get; }
        ISelectionMgr SelectionManager { get; }
        FeatureManager FeatureManager { get; }
        SketchManager SketchManager { get; }
        object ActiveView { get; }
        object FirstFeature();
        void ClearSelection2(bool All);
        bool EditRebuild3();
        bool ForceRebuild3(bool TopOnly);
        void GraphicsRedraw2();
        object AddDimension2(double X, double Y, double Z);
        void SketchAddConstraints(string Relation);
        object Parameter(string Name);
        /// <summary>Turns the active view to a named view, such as *Front or *Isometric.</summary>
        void ShowNamedView2(string ViewName, int ViewId);
        void ViewZoomtofit2();
        void ViewZoomToSelection();
        object GetActiveConfiguration();
        bool ShowConfiguration2(string ConfigurationName);
    }

    public interface Configuration
    {
        string Name { get; }
    }

    public interface ModelDoc2 : IModelDoc2
    {
        event DModelDocEvents_NewSelectionNotifyEventHandler NewSelectionNotify;
        event DModelDocEvents_RegenPostNotifyEventHandler RegenPostNotify;
        event DModelDocEvents_DestroyNotify2EventHandler DestroyNotify2;
    }

    public interface IModelDocExtension
    {
        /// <summary>
        /// In the host's interop this lookup is a property named CustomPropertyManager that takes
        /// the configuration name, written ext.get_CustomPropertyManager(name), not an indexer on
        /// the extension itself as here.
        /// </summary>
        CustomPropertyManager this[string Configuration] { get; }
        int ToolboxPartType { get; }
        MassProperty CreateMassProperty();
        object CreateMassProperty2();
        object CreateMeasure();
        bool DeleteSelection2(int Options);
        object GetPersistReference3(object Entity);
        object GetObjectByPersistReference3(object PersistId, out int ErrorCode);
        bool SaveAs3(string Name, int Version, int Options, object ExportData, object AdvancedOptions, ref int Errors, ref int Warnings);
        bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, object Callout, int SelectOption);
        int GetWhatsWrongCount();
    }

    public interface ISelectionMgr
    {
        int GetSelectedObjectCount2(int Mark);
        object GetSelectedObject6(int Index, int Mark);
        int GetSelectedObjectType3(int Index, int Mark);
        object GetSelectedObjectsComponent4(int Index, int Mark);
    }

    public interface CustomPropertyManager
    {
        object GetNames();
        int Get6(string Name, bool UseCached, out string Value, out string ResolvedValue, out bool WasResolved, out bool Linked);
    }

    public interface MassProperty
    {
        double Mass { get; }
    }

    public interface IMassProperty2
    {
        double Mass { get; }
        double Volume { get; }
        double SurfaceArea { get; }
        object CenterOfMass { get; }
    }

    public interface IMeasure
    {
        int ArcOption { get; set; }
        bool Calculate(object Entities);
        double Distance { get; }
        double NormalDistance { get; }
        double CenterDistance { get; }
        double Angle { get; }
        bool IsParallel { get; }
        bool IsPerpendicular { get; }
    }

    public interface ModelView
    {
        bool EnableGraphicsUpdate { get; set; }
        /// <summary>Rotation rows: the screen's right, up and towards-the-viewer directions in model coordinates.</summary>
        MathTransform Orientation3 { get; set; }
    }

    public interface IPartDoc
    {
        object FeatureByName(string Name);
        object GetBodies2(int BodyType, bool VisibleOnly);
        string GetMaterialPropertyName2(string Configuration, out string Database);
        void SetMaterialPropertyName2(string Configuration, string Database, string Name);
    }

    public interface IDrawingDoc
    {
        object GetSheetNames();
        ISheet Sheet(string Name);
        /// <summary>A view of the model file in a named orientation (such as *Front), placed at x, y (m) on the current sheet.</summary>
        object CreateDrawViewFromModelView3(string ModelName, string ViewName, double X, double Y, double Z);
        /// <summary>Makes the named view the one that notes go into; a blank name, the sheet.</summary>
        bool ActivateView(string ViewName);
        /// <summary>A note in the active view or on the sheet.</summary>
        object InsertNote(string Text);
        /// <summary>Brings the model's dimensions into the drawing's views; the dimensions added.</summary>
        object InsertModelDimensions(bool AllViews);
    }

    public interface ISheet
    {
        string GetName();
        /// <summary>Paper size, template, scale numerator and denominator, first angle, width and height (m).</summary>
        object GetProperties2();
        object GetViews();
        object GetNotes();
    }

    public interface IView
    {
        string GetName2();
        string GetOrientationName();
        string GetReferencedModelName();
        double ScaleDecimal { get; set; }
        /// <summary>The view's centre on the sheet, x and y in metres.</summary>
        object Position { get; set; }
        object GetDisplayDimensions();
        object GetNotes();
    }

    public interface INote
    {
        string GetText();
        object GetTextPoint2();
        bool SetTextPoint(double X, double Y, double Z);
    }

    public interface IAssemblyDoc
    {
        object GetComponents(bool TopLevelOnly);
        int GetLightWeightComponentCount();
        int ResolveAllLightWeightComponents(bool WarnUser);
        Component2 AddComponent5(string FileName, int ConfigOption, string NewConfigName, bool UseConfigForPartReferences,
            string ConfigName, double X, double Y, double Z);
        object AddMate5(int MateType, int Alignment, bool Flip, double Distance, double DistanceMax, double DistanceMin,
            double GearNumerator, double GearDenominator, double Angle, double AngleMax, double AngleMin,
            bool ForPositioningOnly, bool LockRotation, int WidthOption, out int ErrorStatus);
        object FeatureByName(string Name);
        bool ReplaceComponents2(string FileName, string ConfigName, bool AllInstances, int ConfigOption, bool ReattachMates);
        object GetDragOperator();
        InterferenceDetectionMgr InterferenceDetectionManager { get; }
        /// <summary>A new exploded view; a blank name takes the host's default. Its name, or null.</summary>
        string CreateExplodedView(string Name);
        /// <summary>Moves the named components along the direction by the distance (m) in the view.</summary>
        bool AddExplodeStep(string View, object ComponentNames, object Direction, double Distance);
        bool AutoExplode(string View);
        /// <summary>Shows the view exploded, or collapses it.</summary>
        bool ShowExploded(string View, bool Show);
        /// <summary>The view shown exploded, or null.</summary>
        string ExplodedView { get; }
    }

    public interface AssemblyDoc : IAssemblyDoc { }

    public interface InterferenceDetectionMgr
    {
        bool TreatCoincidenceAsInterference { get; set; }
        bool TreatSubAssembliesAsComponents { get; set; }
        bool IncludeMultibodyPartInterferences { get; set; }
        bool MakeInterferingPartsTransparent { get; set; }
        bool CreateFastenersFolder { get; set; }
        bool IgnoreHiddenBodies { get; set; }
        bool ShowIgnoredInterferences { get; set; }
        bool UseTransform { get; set; }
        object GetInterferences();
        void Done();
    }

    public interface IInterference
    {
        object Components { get; }
        double Volume { get; }
        bool IsPossibleInterference { get; }
        bool IsFastener { get; }
        object GetInterferenceBody();
    }

    public interface DragOperator
    {
        bool AddComponent(Component2 Component, bool AddChildren);
        bool CollisionDetectionEnabled { get; set; }
        bool DynamicClearanceEnabled { get; set; }
        bool GraphicsRedrawEnabled { get; set; }
        int TransformType { get; set; }
        int DragMode { get; set; }
        bool BeginDrag();
        bool Drag(MathTransform Transform);
        bool EndDrag();
    }

    public interface IComponent2
    {
        string Name2 { get; }
        string ReferencedConfiguration { get; }
        bool ExcludeFromBOM { get; }
        bool IsVirtual { get; }
        int Visible { get; set; }
        MathTransform Transform2 { get; set; }
        object GetChildren();
        string GetPathName();
        object GetModelDoc2();
        bool IsSuppressed();
        int SetSuppression2(int State);
        bool IsHidden(bool ConsiderSuppressed);
        bool IsFixed();
        object GetBox(bool IncludeRefGeometry, bool IncludeSketches);
        object GetBodies3(int BodyType, out object BodyTypes);
        int GetConstrainedStatus();
        bool Select4(bool Append, object Data, bool ShowPopup);
        /// <summary>Appearance: red, green, blue, ambient, diffuse, specular, shininess, transparency, emission.</summary>
        object MaterialPropertyValues { get; set; }
    }

    public interface Component2 : IComponent2 { }

    public interface IFeature
    {
        /// <summary>
        /// Read-only here; in the host a feature's Name can also be set, which renames the feature.
        /// </summary>
        string Name { get; }
        object GetNextFeature();
        object GetFirstSubFeature();
        object GetNextSubFeature();
        string GetTypeName2();
        object GetSpecificFeature2();
        int GetErrorCode2(out bool IsWarning);
        object GetParents();
        bool Select2(bool Append, int Mark);
        bool IsSuppressed();
        object GetDefinition();
        bool ModifyDefinition(object Definition, object TopDoc, object Component);
        object GetFirstDisplayDimension();
        object GetNextDisplayDimension(object DisplayDimension);
    }

    public interface Feature : IFeature { }

    public interface FeatureManager
    {
        bool EnableFeatureTree { get; set; }
        Feature FeatureExtrusion3(bool SingleDirection, bool Flip, bool Reverse, int EndType1, int EndType2, double Depth1, double Depth2,
            bool Draft1, bool Draft2, bool DraftOutward1, bool DraftOutward2, double DraftAngle1, double DraftAngle2,
            bool OffsetReverse1, bool OffsetReverse2, bool TranslateSurface1, bool TranslateSurface2,
            bool Merge, bool UseFeatureScope, bool AutoSelect, int StartCondition, double StartOffset, bool FlipStartOffset);
        Feature FeatureCut4(bool SingleDirection, bool Flip, bool Reverse, int EndType1, int EndType2, double Depth1, double Depth2,
            bool Draft1, bool Draft2, bool DraftOutward1, bool DraftOutward2, double DraftAngle1, double DraftAngle2,
            bool OffsetReverse1, bool OffsetReverse2, bool TranslateSurface1, bool TranslateSurface2, bool NormalCut,
            bool UseFeatureScope, bool AutoSelect, bool AssemblyScope, bool AutoSelectComponents, bool PropagateToParts,
            int StartCondition, double StartOffset, bool FlipStartOffset, bool OptimizeGeometry);
        object InsertFeatureChamfer(int Options, int ChamferType, double Width, double Angle, double OtherDistance,
            double VertexDistance1, double VertexDistance2, double VertexDistance3);
        object FeatureFillet3(int Options, double Radius, int FilletType, int VariableType, int SetbackType, int OverflowType,
            int ConicType, object Radii, object Distances2, object Rhos, object Setbacks, object PointRadii,
            object PointDistances2, object PointRhos);
    }

    public interface SketchManager
    {
        ISketch ActiveSketch { get; }
        bool AddToDB { get; set; }
        void InsertSketch(bool Rebuild);
        object CreateCornerRectangle(double X1, double Y1, double Z1, double X2, double Y2, double Z2);
        object CreateCenterRectangle(double Xc, double Yc, double Zc, double X2, double Y2, double Z2);
        object CreateCircleByRadius(double Xc, double Yc, double Zc, double Radius);
        object CreateLine(double X1, double Y1, double Z1, double X2, double Y2, double Z2);
    }

    public interface ISketch
    {
        MathTransform ModelToSketchTransform { get; }
        object GetSketchPoints2();
        int GetSketchRegionCount();
        int GetConstrainedStatus();
    }

    public interface ISketchSegment
    {
        bool Select4(bool Append, object Data);
    }

    public interface ISketchLine
    {
        object GetStartPoint2();
        object GetEndPoint2();
    }

    public interface ISketchPoint
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
        bool Select4(bool Append, object Data);
    }

    public interface IRefPlane
    {
        MathTransform Transform { get; }
    }

    public interface IDisplayDimension
    {
        IDimension GetDimension2(int Index);
    }

    public interface IDimension
    {
        int GetType();
        string FullName { get; }
        int DrivenState { get; }
        object GetSystemValue3(int WhichConfigurations, object ConfigNames);
        int SetSystemValue3(double Value, int WhichConfigurations, object ConfigNames);
    }

    public interface IMate2
    {
        int Type { get; }
        int Alignment { get; }
        int GetMateEntityCount();
        IMateEntity2 MateEntity(int Index);
    }

    public interface IMateEntity2
    {
        Component2 ReferenceComponent { get; }
        int ReferenceType { get; }
        object EntityParams { get; }
    }

    public interface IDistanceMateFeatureData
    {
        bool IsAdvancedMate { get; set; }
        double MinimumDistance { get; set; }
        double MaximumDistance { get; set; }
    }

    public interface IAngleMateFeatureData
    {
        bool IsAdvancedMate { get; set; }
        double MinimumAngle { get; set; }
        double MaximumAngle { get; set; }
    }

    public interface IEntity
    {
        bool Select4(bool Append, object Data);
    }

    public interface IBody2
    {
        object GetFaces();
        object GetEdges();
        object Copy();
        bool ApplyTransform(MathTransform Transform);
        object GetBodyBox();
        object GetMassProperties(double Density);
        object Operations2(int Operation, Body2 Tool, out int ErrorCode);
    }

    public interface Body2 : IBody2 { }

    public interface IFace2
    {
        double[] GetBox();
        object GetSurface();
        double GetArea();
        object Normal { get; }
        object GetUVBounds();
        bool FaceInSurfaceSense();
        /// <summary>The face's triangles, three corners of three numbers each, in metres.</summary>
        object GetTessTriangles(bool NoConversion);
        /// <summary>A normal for each corner that GetTessTriangles gives.</summary>
        object GetTessNorms();
    }

    public interface ISurface
    {
        bool IsPlane();
        bool IsCylinder();
        bool IsCone();
        bool IsSphere();
        bool IsTorus();
        object CylinderParams { get; }
        object Evaluate(double U, double V, int UDerivatives, int VDerivatives);
        object EvaluateAtPoint(double X, double Y, double Z);
    }

    public interface IEdge
    {
        ICurve IGetCurve();
        object GetStartVertex();
        object GetEndVertex();
    }

    public interface ICurve
    {
        bool IsLine();
        bool IsCircle();
        object LineParams { get; }
        object CircleParams { get; }
    }

    public interface IVertex
    {
        object GetPoint();
    }

    public interface IMathUtility
    {
        MathPoint CreatePoint(object Coordinates);
        MathVector CreateVector(object Components);
        MathTransform CreateTransform(object ArrayData);
        MathTransform CreateTransformRotateAxis(object AxisPoint, object AxisVector, double Angle);
    }

    public interface MathUtility : IMathUtility { }

    public interface MathTransform
    {
        /// <summary>
        /// Read-only here, while the host also lets ArrayData be set to change the transform.
        /// </summary>
        object ArrayData { get; }
        MathTransform IInverse();
        object Multiply(MathTransform Other);
    }

    public interface MathPoint
    {
        /// <summary>
        /// Typed here as a read-only double array; the host's property is an object that must be
        /// cast to double[], and it can also be set.
        /// </summary>
        double[] ArrayData { get; }
        object MultiplyTransform(MathTransform Transform);
    }

    public interface MathVector
    {
        /// <summary>
        /// As with MathPoint, the host's ArrayData is a settable object rather than a read-only
        /// double array.
        /// </summary>
        double[] ArrayData { get; }
        object MultiplyTransform(MathTransform Transform);
    }
}
