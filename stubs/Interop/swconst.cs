// Stand-in for the CAD host's constant enums: only the members that the add-in names. Values the
// add-in's code or comments state are kept; the others only need to differ.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocNONE = 0, swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }
    public enum swComponentSuppressionState_e { swComponentSuppressed = 0, swComponentLightweight = 1, swComponentFullyResolved = 2 }
    public enum swSuppressionError_e { swSuppressionBadComponent = 0, swSuppressionBadState = 1, swSuppressionChangeOk = 2, swSuppressionChangeFailed = 3 }
    public enum swFileSaveError_e { swGenericSaveError = 1, swReadOnlySaveError = 2, swFileNameEmpty = 4, swFileLockError = 16, swFileSaveFormatNotAvailable = 256 }
    public enum swFileLoadError_e { swGenericError = 1, swFileNotFoundError = 2, swInvalidFileTypeError = 1024 }
    public enum swFileLoadWarning_e { swFileLoadWarning_ReadOnly = 2, swFileLoadWarning_AlreadyOpen = 128 }
    public enum swAddComponentConfigOptions_e { swAddComponentConfigOptions_CurrentSelectedConfig = 0 }
    public enum swAddMateError_e
    {
        swAddMateError_ErrorUknown = 0, swAddMateError_NoError = 1, swAddMateError_IncorrectSelections = 2,
        swAddMateError_IncorrectMateType = 3, swAddMateError_IncorrectAlignment = 4, swAddMateError_IncorrectGearRatios = 5
    }
    public enum swBodyOperationType_e { SWBODYINTERSECT = 15001, SWBODYCUT = 15002, SWBODYADD = 15003 }
    public enum swBodyType_e { swSolidBody = 0 }
    public enum swChamferType_e { swChamferAngleDistance = 1 }
    /// <summary>
    /// The host's enum also has states for no solution and for an invalid solution, which have no
    /// name here.
    /// </summary>
    public enum swConstrainedStatus_e { swUnknownConstraint = 1, swUnderConstrained = 2, swFullyConstrained = 3, swOverConstrained = 4 }
    public enum swDeleteSelectionOptions_e { swDelete_Absorbed = 1, swDelete_Children = 2 }
    public enum swDimensionDrivenState_e { swDimensionDriven = 1, swDimensionDriving = 2 }
    public enum swDwgPaperSizes_e { swDwgPaperAsize = 0 }
    public enum swEndConditions_e { swEndCondBlind = 0, swEndCondThroughAll = 1, swEndCondMidPlane = 6 }
    public enum swFeatureChamferOption_e { swFeatureChamferTangentPropagation = 2 }
    public enum swInConfigurationOpts_e { swThisConfiguration = 1 }
    public enum swMateAlign_e { swMateAlignALIGNED = 0, swMateAlignANTI_ALIGNED = 1, swMateAlignCLOSEST = 2 }
    public enum swMateEntity2ReferenceType_e
    {
        swMateEntity2ReferenceType_Point = 0, swMateEntity2ReferenceType_Line = 1, swMateEntity2ReferenceType_Circle = 2,
        swMateEntity2ReferenceType_Plane = 3, swMateEntity2ReferenceType_Cylinder = 4
    }
    /// <summary>
    /// The host's enum has many more mate types, such as gear and symmetric, which have no name
    /// here.
    /// </summary>
    public enum swMateType_e
    {
        swMateCOINCIDENT = 0, swMateCONCENTRIC = 1, swMatePERPENDICULAR = 2, swMatePARALLEL = 3,
        swMateTANGENT = 4, swMateDISTANCE = 5, swMateANGLE = 6
    }
    public enum swPersistReferencedObjectStates_e { swPersistReferencedObject_Ok = 0, swPersistReferencedObject_Deleted = 2 }
    public enum swRebuildOnActivation_e { swDontRebuildActiveDoc = 1 }
    public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1 }
    public enum swSaveAsVersion_e { swSaveAsCurrentVersion = 0 }
    /// <summary>
    /// The host names many more selection types; an object of any other type still reports its
    /// number, which matches no member here.
    /// </summary>
    public enum swSelectType_e
    {
        swSelNOTHING = 0, swSelEDGES = 1, swSelFACES = 2, swSelVERTICES = 3, swSelDATUMPLANES = 4,
        swSelCOMPONENTS = 20, swSelBODYFEATURES = 22
    }
    public enum swStartConditions_e { swStartSketchPlane = 0 }
    public enum swUserPreferenceStringValue_e { swDefaultTemplatePart = 8, swDefaultTemplateAssembly = 9, swDefaultTemplateDrawing = 10 }
}
