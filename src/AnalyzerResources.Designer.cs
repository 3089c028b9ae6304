namespace BelraVex.ObmeRix {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс создан средствами StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class AnalyzerResources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal AnalyzerResources() {
        }
        
        /// <summary>
        ///   Возврат кэшированного экземпляра ResourceManager, использованного этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BelraVex.ObmeRix.AnalyzerResources", typeof(AnalyzerResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Переопределяет свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AnalysisIsNotSupportedOnAppleArm {
            get {
                return ResourceManager.GetString("AnalysisIsNotSupportedOnAppleArm", resourceCulture);
            }
        }
        
        internal static string AnalysisOfProjectNotSupportedOnCurrentPlatform {
            get {
                return ResourceManager.GetString("AnalysisOfProjectNotSupportedOnCurrentPlatform", resourceCulture);
            }
        }
        
        internal static string AutomaticallyGeneratedFilesError {
            get {
                return ResourceManager.GetString("AutomaticallyGeneratedFilesError", resourceCulture);
            }
        }
        
        internal static string AutosarAndMISRACpp2023 {
            get {
                return ResourceManager.GetString("AutosarAndMISRACpp2023", resourceCulture);
            }
        }
        
        internal static string BuildToolsAssemblyResolved {
            get {
                return ResourceManager.GetString("BuildToolsAssemblyResolved", resourceCulture);
            }
        }
        
        internal static string BuildToolsAssemblyResolvingCommonInfo {
            get {
                return ResourceManager.GetString("BuildToolsAssemblyResolvingCommonInfo", resourceCulture);
            }
        }
        
        internal static string BuildToolsUnableToResolveReference {
            get {
                return ResourceManager.GetString("BuildToolsUnableToResolveReference", resourceCulture);
            }
        }
        
        internal static string CredentialsWerentSave {
            get {
                return ResourceManager.GetString("CredentialsWerentSave", resourceCulture);
            }
        }
        
        internal static string DontSupportNETSDK {
            get {
                return ResourceManager.GetString("DontSupportNETSDK", resourceCulture);
            }
        }
        
        internal static string DontSupportNETSDK_Verbose {
            get {
                return ResourceManager.GetString("DontSupportNETSDK_Verbose", resourceCulture);
            }
        }

        internal static string ErrorAbsFilesFromDepCacheNotFound {
            get {
                return ResourceManager.GetString("ErrorAbsFilesFromDepCacheNotFound", resourceCulture);
            }
        }
        
        internal static string ErrorConvertingUserAnnotations {
            get {
                return ResourceManager.GetString("ErrorConvertingUserAnnotations", resourceCulture);
            }
        }
        
        internal static string ErrorConvertingUserAnnotationsWithoutErrorMess {
            get {
                return ResourceManager.GetString("ErrorConvertingUserAnnotationsWithoutErrorMess", resourceCulture);
            }
        }
        
        internal static string ErrorDepCacheSourceRootNotCorrect {
            get {
                return ResourceManager.GetString("ErrorDepCacheSourceRootNotCorrect", resourceCulture);
            }
        }
        
        internal static string ErrorDepCacheSourceRootNotSpecified {
            get {
                return ResourceManager.GetString("ErrorDepCacheSourceRootNotSpecified", resourceCulture);
            }
        }
        
        internal static string ErrorDueToNewNetSdk {
            get {
                return ResourceManager.GetString("ErrorDueToNewNetSdk", resourceCulture);
            }
        }
        
        internal static string ErrorMessageAllFilesFilteredOut {
            get {
                return ResourceManager.GetString("ErrorMessageAllFilesFilteredOut", resourceCulture);
            }
        }
        
        internal static string ErrorMessageAssemblyLoadFail {
            get {
                return ResourceManager.GetString("ErrorMessageAssemblyLoadFail", resourceCulture);
            }
        }
        
        internal static string ErrorMessageCmdOptionPassedWithoutArguments {
            get {
                return ResourceManager.GetString("ErrorMessageCmdOptionPassedWithoutArguments", resourceCulture);
            }
        }
        
        internal static string ErrorMessageCouldNotFindDefaultSettingsFile {
            get {
                return ResourceManager.GetString("ErrorMessageCouldNotFindDefaultSettingsFile", resourceCulture);
            }
        }
        
        internal static string ErrorMessageCouldNotFindFile {
            get {
                return ResourceManager.GetString("ErrorMessageCouldNotFindFile", resourceCulture);
            }
        }
        
        internal static string ErrorMessageCouldNotFindFileSolutionOrProject {
            get {
                return ResourceManager.GetString("ErrorMessageCouldNotFindFileSolutionOrProject", resourceCulture);
            }
        }
        
        internal static string ErrorMessageCouldNotFindLicFile {
            get {
                return ResourceManager.GetString("ErrorMessageCouldNotFindLicFile", resourceCulture);
            }
        }
        
        internal static string ErrorMessageCouldNotFindNetCoreSdk {
            get {
                return ResourceManager.GetString("ErrorMessageCouldNotFindNetCoreSdk", resourceCulture);
            }
        }
        
        internal static string ErrorMessageCouldNotFindSettingsFile {
            get {
                return ResourceManager.GetString("ErrorMessageCouldNotFindSettingsFile", resourceCulture);
            }
        }
        
        internal static string ErrorMessageDepGraphLoadError {
            get {
                return ResourceManager.GetString("ErrorMessageDepGraphLoadError", resourceCulture);
            }
        }
        
        internal static string ErrorMessageDepGraphSaveError {
            get {
                return ResourceManager.GetString("ErrorMessageDepGraphSaveError", resourceCulture);
            }
        }
        
        internal static string ErrorMessageDuplicateProject {
            get {
                return ResourceManager.GetString("ErrorMessageDuplicateProject", resourceCulture);
            }
        }
        
        internal static string ErrorMessageErrorOpeningSolution {
            get {
                return ResourceManager.GetString("ErrorMessageErrorOpeningSolution", resourceCulture);
            }
        }
        
        internal static string ErrorMessageFailedToProcessProjectReferences {
            get {
                return ResourceManager.GetString("ErrorMessageFailedToProcessProjectReferences", resourceCulture);
            }
        }

        internal static string ErrorMessageForExeptionAnalysisAdditionalInfo {
            get {
                return ResourceManager.GetString("ErrorMessageForExeptionAnalysisAdditionalInfo", resourceCulture);
            }
        }

        internal static string ErrorMessageHostFaulted {
            get {
                return ResourceManager.GetString("ErrorMessageHostFaulted", resourceCulture);
            }
        }

        internal static string ErrorMessageIncorrectArguments {
            get {
                return ResourceManager.GetString("ErrorMessageIncorrectArguments", resourceCulture);
            }
        }
        
        internal static string ErrorMessageIncorrectLicense {
            get {
                return ResourceManager.GetString("ErrorMessageIncorrectLicense", resourceCulture);
            }
        }
        
        internal static string ErrorMessageIncorrectPlogReportExtension {
            get {
                return ResourceManager.GetString("ErrorMessageIncorrectPlogReportExtension", resourceCulture);
            }
        }
        
        internal static string ErrorMessageIncorrectState {
            get {
                return ResourceManager.GetString("ErrorMessageIncorrectState", resourceCulture);
            }
        }
        
        internal static string ErrorMessageIsTrivialProperty {
            get {
                return ResourceManager.GetString("ErrorMessageIsTrivialProperty", resourceCulture);
            }
        }
        
        internal static string ErrorMessageLicenseExpiring {
            get {
                return ResourceManager.GetString("ErrorMessageLicenseExpiring", resourceCulture);
            }
        }
        
        internal static string ErrorMessageLicenseInSettingFileInUNIX {
            get {
                return ResourceManager.GetString("ErrorMessageLicenseInSettingFileInUNIX", resourceCulture);
            }
        }
        
        internal static string ErrorMessageLicenseInSettingFileInUNIXLicFlag {
            get {
                return ResourceManager.GetString("ErrorMessageLicenseInSettingFileInUNIXLicFlag", resourceCulture);
            }
        }
        
        internal static string ErrorMessageMisraVersionNotSupported {
            get {
                return ResourceManager.GetString("ErrorMessageMisraVersionNotSupported", resourceCulture);
            }
        }
        
        internal static string ErrorMessageNoOutputForSuppression {
            get {
                return ResourceManager.GetString("ErrorMessageNoOutputForSuppression", resourceCulture);
            }
        }
        
        internal static string ErrorMessageNoProjectsInConfiguration {
            get {
                return ResourceManager.GetString("ErrorMessageNoProjectsInConfiguration", resourceCulture);
            }
        }
        
        internal static string ErrorMessageOneCmdArgumentShouldBeUsedWithAnother {
            get {
                return ResourceManager.GetString("ErrorMessageOneCmdArgumentShouldBeUsedWithAnother", resourceCulture);
            }
        }
        
        internal static string ErrorMessageOpeningProject {
            get {
                return ResourceManager.GetString("ErrorMessageOpeningProject", resourceCulture);
            }
        }
        
        internal static string ErrorMessageParserIncremental {
            get {
                return ResourceManager.GetString("ErrorMessageParserIncremental", resourceCulture);
            }
        }
        
        internal static string ErrorMessageSimilarNodes {
            get {
                return ResourceManager.GetString("ErrorMessageSimilarNodes", resourceCulture);
            }
        }
        
        internal static string ErrorMessageSourceFilesFiltersNotFound {
            get {
                return ResourceManager.GetString("ErrorMessageSourceFilesFiltersNotFound", resourceCulture);
            }
        }
        
        internal static string ErrorMessageSuppressFile {
            get {
                return ResourceManager.GetString("ErrorMessageSuppressFile", resourceCulture);
            }
        }
        
        internal static string ErrorMessageSuppressFileExtension {
            get {
                return ResourceManager.GetString("ErrorMessageSuppressFileExtension", resourceCulture);
            }
        }
        
        internal static string ErrorMessageTargetNotSpecified {
            get {
                return ResourceManager.GetString("ErrorMessageTargetNotSpecified", resourceCulture);
            }
        }
        
        internal static string ErrorMessageTimeout {
            get {
                return ResourceManager.GetString("ErrorMessageTimeout", resourceCulture);
            }
        }
        
        internal static string ErrorMessageTimeoutLicense {
            get {
                return ResourceManager.GetString("ErrorMessageTimeoutLicense", resourceCulture);
            }
        }
        
        internal static string ErrorMessageTrialLicense {
            get {
                return ResourceManager.GetString("ErrorMessageTrialLicense", resourceCulture);
            }
        }
        
        internal static string ErrorMessageUnexpectedArguments {
            get {
                return ResourceManager.GetString("ErrorMessageUnexpectedArguments", resourceCulture);
            }
        }
        
        internal static string ErrorMessageUnexpectedIncrementalAnalysisMode {
            get {
                return ResourceManager.GetString("ErrorMessageUnexpectedIncrementalAnalysisMode", resourceCulture);
            }
        }

        internal static string ErrorMessageWhenPrecompiledPropertyHasAnInvalidValue {
            get {
                return ResourceManager.GetString("ErrorMessageWhenPrecompiledPropertyHasAnInvalidValue", resourceCulture);
            }
        }

        internal static string ErrorParseFileFilter {
            get {
                return ResourceManager.GetString("ErrorParseFileFilter", resourceCulture);
            }
        }

        internal static string ErrorUnexpectedRuleType {
            get {
                return ResourceManager.GetString("ErrorUnexpectedRuleType", resourceCulture);
            }
        }
        
        internal static string ErrorWritingPerformanceInformation {
            get {
                return ResourceManager.GetString("ErrorWritingPerformanceInformation", resourceCulture);
            }
        }
        
        internal static string ErrorWritingPerformanceInformationForFile {
            get {
                return ResourceManager.GetString("ErrorWritingPerformanceInformationForFile", resourceCulture);
            }
        }
        
        internal static string ExtensionLogFile {
            get {
                return ResourceManager.GetString("ExtensionLogFile", resourceCulture);
            }
        }
        
        internal static string ExtensionObmeRixСonfig {
            get {
                return ResourceManager.GetString("ExtensionObmeRixСonfig", resourceCulture);
            }
        }
        
        internal static string ExtensionSuppressFile {
            get {
                return ResourceManager.GetString("ExtensionSuppressFile", resourceCulture);
            }
        }
        
        internal static string FailedEvaluationFromVCPathMessage {
            get {
                return ResourceManager.GetString("FailedEvaluationFromVCPathMessage", resourceCulture);
            }
        }
        
        internal static string FailedEvaluationFromVCPathMessageVerbose {
            get {
                return ResourceManager.GetString("FailedEvaluationFromVCPathMessageVerbose", resourceCulture);
            }
        }
        
        internal static string FilteringResultIsWrittenToFile {
            get {
                return ResourceManager.GetString("FilteringResultIsWrittenToFile", resourceCulture);
            }
        }
        
        internal static string GetCompilationError {
            get {
                return ResourceManager.GetString("GetCompilationError", resourceCulture);
            }
        }
        
        internal static string IncorrectVersionFieldUserAnnotations {
            get {
                return ResourceManager.GetString("IncorrectVersionFieldUserAnnotations", resourceCulture);
            }
        }
        
        internal static string IncrementalAnalysisModeLicenseRestriction {
            get {
                return ResourceManager.GetString("IncrementalAnalysisModeLicenseRestriction", resourceCulture);
            }
        }
        
        internal static string InfoAllFilesUpToDate {
            get {
                return ResourceManager.GetString("InfoAllFilesUpToDate", resourceCulture);
            }
        }
        
        internal static string InfoSpecifiedSettingsContainsNonValidLicenseData {
            get {
                return ResourceManager.GetString("InfoSpecifiedSettingsContainsNonValidLicenseData", resourceCulture);
            }
        }
        
        internal static string InfoUsingConfiguration {
            get {
                return ResourceManager.GetString("InfoUsingConfiguration", resourceCulture);
            }
        }
        
        internal static string InvalidCommandLineArgument {
            get {
                return ResourceManager.GetString("InvalidCommandLineArgument", resourceCulture);
            }
        }
        
        internal static string InvalidCommandLineArguments {
            get {
                return ResourceManager.GetString("InvalidCommandLineArguments", resourceCulture);
            }
        }
        
        internal static string JsonSchemaOfUserAnnotationsCS_V1 {
            get {
                return ResourceManager.GetString("JsonSchemaOfUserAnnotationsCS_V1", resourceCulture);
            }
        }
        
        internal static string JsonSchemaOfUserAnnotationsCS_V2 {
            get {
                return ResourceManager.GetString("JsonSchemaOfUserAnnotationsCS_V2", resourceCulture);
            }
        }
        
        internal static string LicenseInformationSuccessfullyWrittenToFile {
            get {
                return ResourceManager.GetString("LicenseInformationSuccessfullyWrittenToFile", resourceCulture);
            }
        }

        internal static string LowVersionUserAnnotations {
            get {
                return ResourceManager.GetString("LowVersionUserAnnotations", resourceCulture);
            }
        }

        internal static string MessagesNotFoundInLog {
            get {
                return ResourceManager.GetString("MessagesNotFoundInLog", resourceCulture);
            }
        }

        internal static string ModifiedAndWarningsContainingFilesNotFound {
            get {
                return ResourceManager.GetString("ModifiedAndWarningsContainingFilesNotFound", resourceCulture);
            }
        }
        
        internal static string ModifiedAndWarningsContainingFilesProgressFound {
            get {
                return ResourceManager.GetString("ModifiedAndWarningsContainingFilesProgressFound", resourceCulture);
            }
        }
        
        internal static string ModifiedAndWarningsContainingFilesProgressFoundOne {
            get {
                return ResourceManager.GetString("ModifiedAndWarningsContainingFilesProgressFoundOne", resourceCulture);
            }
        }

        internal static string ModifiedFilesAnalysisEnterpriseLicenseOnly {
            get {
                return ResourceManager.GetString("ModifiedFilesAnalysisEnterpriseLicenseOnly", resourceCulture);
            }
        }

        internal static string ModifiedFilesNotFound {
            get {
                return ResourceManager.GetString("ModifiedFilesNotFound", resourceCulture);
            }
        }

        internal static string ModifiedFilesProgressFound {
            get {
                return ResourceManager.GetString("ModifiedFilesProgressFound", resourceCulture);
            }
        }

        internal static string ModifiedFilesProgressFoundOne {
            get {
                return ResourceManager.GetString("ModifiedFilesProgressFoundOne", resourceCulture);
            }
        }
        
        internal static string MSBuildBinaryLogsGenerated {
            get {
                return ResourceManager.GetString("MSBuildBinaryLogsGenerated", resourceCulture);
            }
        }
        
        internal static string MultipleUnsupportedSdksFound {
            get {
                return ResourceManager.GetString("MultipleUnsupportedSdksFound", resourceCulture);
            }
        }
        
        internal static string NeedOutputPath {
            get {
                return ResourceManager.GetString("NeedOutputPath", resourceCulture);
            }
        }
        
        internal static string NetSdkVersionNotSupportedMessage {
            get {
                return ResourceManager.GetString("NetSdkVersionNotSupportedMessage", resourceCulture);
            }
        }
        
        internal static string OneUnsupportedSdkFound {
            get {
                return ResourceManager.GetString("OneUnsupportedSdkFound", resourceCulture);
            }
        }
        
        internal static string OutputLogIsInIncorrectFormat {
            get {
                return ResourceManager.GetString("OutputLogIsInIncorrectFormat", resourceCulture);
            }
        }
        
        internal static string OverlappingUseSolutionDirAsDepCacheSourceTreeRootWithCMDArgument {
            get {
                return ResourceManager.GetString("OverlappingUseSolutionDirAsDepCacheSourceTreeRootWithCMDArgument", resourceCulture);
            }
        }
        
        internal static string OverlappingUseSolutionDirAsSourceTreeRootWithCMDArgument {
            get {
                return ResourceManager.GetString("OverlappingUseSolutionDirAsSourceTreeRootWithCMDArgument", resourceCulture);
            }
        }
        
        internal static string PathInformationToLogsWithMemoryAndTime {
            get {
                return ResourceManager.GetString("PathInformationToLogsWithMemoryAndTime", resourceCulture);
            }
        }
        
        internal static byte[] ScaStorage {
            get {
                object obj = ResourceManager.GetObject("ScaStorage", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string SourceFilterAvailableForEnterpriseLicenseOnly {
            get {
                return ResourceManager.GetString("SourceFilterAvailableForEnterpriseLicenseOnly", resourceCulture);
            }
        }
        
        internal static string SpecifiedLogFileDoesntExist {
            get {
                return ResourceManager.GetString("SpecifiedLogFileDoesntExist", resourceCulture);
            }
        }
        
        internal static string SpecifiedRuleConfigFileDoesntExist {
            get {
                return ResourceManager.GetString("SpecifiedRuleConfigFileDoesntExist", resourceCulture);
            }
        }
        
        internal static string SuppressFilesNotExsists {
            get {
                return ResourceManager.GetString("SuppressFilesNotExsists", resourceCulture);
            }
        }
        
        internal static string UserAnnotationsIgnoreNextError {
            get {
                return ResourceManager.GetString("UserAnnotationsIgnoreNextError", resourceCulture);
            }
        }
        
        internal static string UserAnnotationsUnsupportedLanguage {
            get {
                return ResourceManager.GetString("UserAnnotationsUnsupportedLanguage", resourceCulture);
            }
        }
        
        internal static string UseSlnAndAnalyzeProjectReferencesFlag {
            get {
                return ResourceManager.GetString("UseSlnAndAnalyzeProjectReferencesFlag", resourceCulture);
            }
        }
        
        internal static string V051Message {
            get {
                return ResourceManager.GetString("V051Message", resourceCulture);
            }
        }
        
        internal static string V052Message {
            get {
                return ResourceManager.GetString("V052Message", resourceCulture);
            }
        }
        
        internal static string V053Message {
            get {
                return ResourceManager.GetString("V053Message", resourceCulture);
            }
        }
        
        internal static string V3001Message {
            get {
                return ResourceManager.GetString("V3001Message", resourceCulture);
            }
        }
        
        internal static string V3001VerboseMessage {
            get {
                return ResourceManager.GetString("V3001VerboseMessage", resourceCulture);
            }
        }
        
        internal static string V3002Message {
            get {
                return ResourceManager.GetString("V3002Message", resourceCulture);
            }
        }
        
        internal static string V3002VerboseMessage {
            get {
                return ResourceManager.GetString("V3002VerboseMessage", resourceCulture);
            }
        }
        
        internal static string V3003Message {
            get {
                return ResourceManager.GetString("V3003Message", resourceCulture);
            }
        }
        
        internal static string V3003VerboseMessage {
            get {
                return ResourceManager.GetString("V3003VerboseMessage", resourceCulture);
            }
        }
        
        internal static string V3004Message {
            get {
                return ResourceManager.GetString("V3004Message", resourceCulture);
            }
        }
        
        internal static string V3005Message {
            get {
                return ResourceManager.GetString("V3005Message", resourceCulture);
            }
        }
        
        internal static string V3006Message {
            get {
                return ResourceManager.GetString("V3006Message", resourceCulture);
            }
        }
        
        internal static string V3006VerboseMessage {
            get {
                return ResourceManager.GetString("V3006VerboseMessage", resourceCulture);
            }
        }
        
        internal static string V3007Message {
            get {
                return ResourceManager.GetString("V3007Message", resourceCulture);
            }
        }
        
        internal static string V3008Message {
            get {
                return ResourceManager.GetString("V3008Message", resourceCulture);
            }
        }
        
        internal static string V3008VerboseMessage {
            get {
                return ResourceManager.GetString("V3008VerboseMessage", resourceCulture);
            }
        }
        
        internal static string V3009Message {
            get {
                return ResourceManager.GetString("V3009Message", resourceCulture);
            }
        }
        
        internal static string V3010Message {
            get {
                return ResourceManager.GetString("V3010Message", resourceCulture);
            }
        }
        
        internal static string V3011Message {
            get {
                return ResourceManager.GetString("V3011Message", resourceCulture);
            }
        }
        
        internal static string V3011VerboseMessage {
            get {
                return ResourceManager.GetString("V3011VerboseMessage", resourceCulture);
            }
        }
        
        internal static string V3012Message {
            get {
                return ResourceManager.GetString("V3012Message", resourceCulture);
            }
        }
        
        internal static string V3012VerboseMessage {
            get {
                return ResourceManager.GetString("V3012VerboseMessage", resourceCulture);
            }
        }
        
        internal static string V3013Message {
            get {
                return ResourceManager.GetString("V3013Message", resourceCulture);
            }
        }
        
        internal static string V3013VerboseMessage {
            get {
                return ResourceManager.GetString("V3013VerboseMessage", resourceCulture);
            }
        }
        
        internal static string V3014Message {
            get {
                return ResourceManager.GetString("V3014Message", resourceCulture);
            }
        }
        
        internal static string V3014MessageMultiple {
            get {
                return ResourceManager.GetString("V3014MessageMultiple", resourceCulture);
            }
        }
        
        internal static string V3014VerboseMessage {
            get {
                return ResourceManager.GetString("V3014VerboseMessage", resourceCulture);
            }
        }
        
        internal static string V3014VerboseMessageMultiple {
            get {
                return ResourceManager.GetString("V3014VerboseMessageMultiple", resourceCulture);
            }
        }
        
        internal static string V3015Message {
            get {
                return ResourceManager.GetString("V3015Message", resourceCulture);
            }
        }
        
        internal static string V3015MessageMultiple {
            get {
                return ResourceManager.GetString("V3015MessageMultiple", resourceCulture);
            }
        }
        
        internal static string V3015VerboseMessage {
            get {
                return ResourceManager.GetString("V3015VerboseMessage", resourceCulture);
            }
        }
        
        internal static string V3015VerboseMessageMultiple {
            get {
                return ResourceManager.GetString("V3015VerboseMessageMultiple", resourceCulture);
            }
        }
        
        internal static string V3016Message {
            get {
                return ResourceManager.GetString("V3016Message", resourceCulture);
            }
        }
        
        internal static string V3016MessageMultiple {
            get {
                return ResourceManager.GetString("V3016MessageMultiple", resourceCulture);
            }
        }
        
        internal static string V3016VerboseMessage {
            get {
                return ResourceManager.GetString("V3016VerboseMessage", resourceCulture);
            }
        }
        
        internal static string V3016VerboseMessageMultiple {
            get {
                return ResourceManager.GetString("V3016VerboseMessageMultiple", resourceCulture);
            }
        }

        internal static string V3017Message {
            get {
                return ResourceManager.GetString("V3017Message", resourceCulture);
            }
        }

        internal static string V3017VerboseMessage {
            get {
                return ResourceManager.GetString("V3017VerboseMessage", resourceCulture);
            }
        }

        internal static string V3018Message {
            get {
                return ResourceManager.GetString("V3018Message", resourceCulture);
            }
        }

        internal static string V3019Message {
            get {
                return ResourceManager.GetString("V3019Message", resourceCulture);
            }
        }

        internal static string V3019VerboseMessage {
            get {
                return ResourceManager.GetString("V3019VerboseMessage", resourceCulture);
            }
        }

        internal static string V3020Message {
            get {
                return ResourceManager.GetString("V3020Message", resourceCulture);
            }
        }

        internal static string V3021Message {
            get {
                return ResourceManager.GetString("V3021Message", resourceCulture);
            }
        }

        internal static string V3022BooleanMessage {
            get {
                return ResourceManager.GetString("V3022BooleanMessage", resourceCulture);
            }
        }

        internal static string V3022BooleanVerboseMessage {
            get {
                return ResourceManager.GetString("V3022BooleanVerboseMessage", resourceCulture);
            }
        }

        internal static string V3022NullableMessage {
            get {
                return ResourceManager.GetString("V3022NullableMessage", resourceCulture);
            }
        }

        internal static string V3022NullableNullConditionalNullMessage {
            get {
                return ResourceManager.GetString("V3022NullableNullConditionalNullMessage", resourceCulture);
            }
        }

        internal static string V3022NullableNullConditionalNullVerboseMessage {
            get {
                return ResourceManager.GetString("V3022NullableNullConditionalNullVerboseMessage", resourceCulture);
            }
        }

        internal static string V3022NullableVerboseMessage {
            get {
                return ResourceManager.GetString("V3022NullableVerboseMessage", resourceCulture);
            }
        }

        internal static string V3023Message {
            get {
                return ResourceManager.GetString("V3023Message", resourceCulture);
            }
        }

        internal static string V3023VerboseMessage {
            get {
                return ResourceManager.GetString("V3023VerboseMessage", resourceCulture);
            }
        }

        internal static string V3024Message {
            get {
                return ResourceManager.GetString("V3024Message", resourceCulture);
            }
        }

        internal static string V3024VerboseMessage {
            get {
                return ResourceManager.GetString("V3024VerboseMessage", resourceCulture);
            }
        }

        internal static string V3025FormatArgs {
            get {
                return ResourceManager.GetString("V3025FormatArgs", resourceCulture);
            }
        }

        internal static string V3025FormatItems {
            get {
                return ResourceManager.GetString("V3025FormatItems", resourceCulture);
            }
        }

        internal static string V3025InterprocMessageProperty {
            get {
                return ResourceManager.GetString("V3025InterprocMessageProperty", resourceCulture);
            }
        }

        internal static string V3025Message {
            get {
                return ResourceManager.GetString("V3025Message", resourceCulture);
            }
        }

        internal static string V3025MessageInterproc {
            get {
                return ResourceManager.GetString("V3025MessageInterproc", resourceCulture);
            }
        }

        internal static string V3025ParamsCaseAdditional {
            get {
                return ResourceManager.GetString("V3025ParamsCaseAdditional", resourceCulture);
            }
        }

        internal static string V3026Message {
            get {
                return ResourceManager.GetString("V3026Message", resourceCulture);
            }
        }

        internal static string V3027Message {
            get {
                return ResourceManager.GetString("V3027Message", resourceCulture);
            }
        }

        internal static string V3027VerboseMessage {
            get {
                return ResourceManager.GetString("V3027VerboseMessage", resourceCulture);
            }
        }

        internal static string V3028Message {
            get {
                return ResourceManager.GetString("V3028Message", resourceCulture);
            }
        }

        internal static string V3029Message {
            get {
                return ResourceManager.GetString("V3029Message", resourceCulture);
            }
        }

        internal static string V3029VerboseMessage {
            get {
                return ResourceManager.GetString("V3029VerboseMessage", resourceCulture);
            }
        }
        
        internal static string V3030Message {
            get {
                return ResourceManager.GetString("V3030Message", resourceCulture);
            }
        }

        internal static string V3030VerboseMessage {
            get {
                return ResourceManager.GetString("V3030VerboseMessage", resourceCulture);
            }
        }

        internal static string V3031Message {
            get {
                return ResourceManager.GetString("V3031Message", resourceCulture);
            }
        }

        internal static string V3031VerboseMessage {
            get {
                return ResourceManager.GetString("V3031VerboseMessage", resourceCulture);
            }
        }

        internal static string V3032Message {
            get {
                return ResourceManager.GetString("V3032Message", resourceCulture);
            }
        }

        internal static string V3032VerboseMessage {
            get {
                return ResourceManager.GetString("V3032VerboseMessage", resourceCulture);
            }
        }

        internal static string V3033Message {
            get {
                return ResourceManager.GetString("V3033Message", resourceCulture);
            }
        }

        internal static string V3034Message {
            get {
                return ResourceManager.GetString("V3034Message", resourceCulture);
            }
        }

        internal static string V3034VerboseMessage {
            get {
                return ResourceManager.GetString("V3034VerboseMessage", resourceCulture);
            }
        }

        internal static string V3035Message {
            get {
                return ResourceManager.GetString("V3035Message", resourceCulture);
            }
        }

        internal static string V3035VerboseMessage {
            get {
                return ResourceManager.GetString("V3035VerboseMessage", resourceCulture);
            }
        }

        internal static string V3036Message {
            get {
                return ResourceManager.GetString("V3036Message", resourceCulture);
            }
        }

        internal static string V3036VerboseMessage {
            get {
                return ResourceManager.GetString("V3036VerboseMessage", resourceCulture);
            }
        }

        internal static string V3037Message {
            get {
                return ResourceManager.GetString("V3037Message", resourceCulture);
            }
        }

        internal static string V3037VerboseMessage {
            get {
                return ResourceManager.GetString("V3037VerboseMessage", resourceCulture);
            }
        }

        internal static string V3038Logic1Message {
            get {
                return ResourceManager.GetString("V3038Logic1Message", resourceCulture);
            }
        }

        internal static string V3038Logic1VerboseMessage {
            get {
                return ResourceManager.GetString("V3038Logic1VerboseMessage", resourceCulture);
            }
        }

        internal static string V3038Logic2Message {
            get {
                return ResourceManager.GetString("V3038Logic2Message", resourceCulture);
            }
        }

        internal static string V3038Logic2VerboseMessage {
            get {
                return ResourceManager.GetString("V3038Logic2VerboseMessage", resourceCulture);
            }
        }

        internal static string V3039Message {
            get {
                return ResourceManager.GetString("V3039Message", resourceCulture);
            }
        }
        
        internal static string V3039MessageMethod {
            get {
                return ResourceManager.GetString("V3039MessageMethod", resourceCulture);
            }
        }
        
        internal static string V3039MessageMethodVerbose {
            get {
                return ResourceManager.GetString("V3039MessageMethodVerbose", resourceCulture);
            }
        }
        
        internal static string V3039MessageProperty {
            get {
                return ResourceManager.GetString("V3039MessageProperty", resourceCulture);
            }
        }
        
        internal static string V3039MessagePropertyVerbose {
            get {
                return ResourceManager.GetString("V3039MessagePropertyVerbose", resourceCulture);
            }
        }

        internal static string V3040Message {
            get {
                return ResourceManager.GetString("V3040Message", resourceCulture);
            }
        }

        internal static string V3040VerboseMessage {
            get {
                return ResourceManager.GetString("V3040VerboseMessage", resourceCulture);
            }
        }

        internal static string V3041Message {
            get {
                return ResourceManager.GetString("V3041Message", resourceCulture);
            }
        }

        internal static string V3041VerboseMessage {
            get {
                return ResourceManager.GetString("V3041VerboseMessage", resourceCulture);
            }
        }

        internal static string V3042Message {
            get {
                return ResourceManager.GetString("V3042Message", resourceCulture);
            }
        }

        internal static string V3042VerboseMessage {
            get {
                return ResourceManager.GetString("V3042VerboseMessage", resourceCulture);
            }
        }

        internal static string V3043Message {
            get {
                return ResourceManager.GetString("V3043Message", resourceCulture);
            }
        }

        internal static string V3044Message {
            get {
                return ResourceManager.GetString("V3044Message", resourceCulture);
            }
        }

        internal static string V3044VerboseMessage {
            get {
                return ResourceManager.GetString("V3044VerboseMessage", resourceCulture);
            }
        }

        internal static string V3045Message {
            get {
                return ResourceManager.GetString("V3045Message", resourceCulture);
            }
        }

        internal static string V3045VerboseMessage {
            get {
                return ResourceManager.GetString("V3045VerboseMessage", resourceCulture);
            }
        }

        internal static string V3046Message {
            get {
                return ResourceManager.GetString("V3046Message", resourceCulture);
            }
        }

        internal static string V3046MessageForDefaulValue {
            get {
                return ResourceManager.GetString("V3046MessageForDefaulValue", resourceCulture);
            }
        }

        internal static string V3046VerboseMessage {
            get {
                return ResourceManager.GetString("V3046VerboseMessage", resourceCulture);
            }
        }

        internal static string V3046VerboseMessageForDefaulValue {
            get {
                return ResourceManager.GetString("V3046VerboseMessageForDefaulValue", resourceCulture);
            }
        }

        internal static string V3047Message {
            get {
                return ResourceManager.GetString("V3047Message", resourceCulture);
            }
        }

        internal static string V3047VerboseMessage {
            get {
                return ResourceManager.GetString("V3047VerboseMessage", resourceCulture);
            }
        }

        internal static string V3048Message {
            get {
                return ResourceManager.GetString("V3048Message", resourceCulture);
            }
        }

        internal static string V3048VerboseMessage {
            get {
                return ResourceManager.GetString("V3048VerboseMessage", resourceCulture);
            }
        }

        internal static string V3049Message {
            get {
                return ResourceManager.GetString("V3049Message", resourceCulture);
            }
        }

        internal static string V3049VerboseMessage {
            get {
                return ResourceManager.GetString("V3049VerboseMessage", resourceCulture);
            }
        }

        internal static string V3050Message {
            get {
                return ResourceManager.GetString("V3050Message", resourceCulture);
            }
        }

        internal static string V3051MessageAs {
            get {
                return ResourceManager.GetString("V3051MessageAs", resourceCulture);
            }
        }

        internal static string V3051MessageIs {
            get {
                return ResourceManager.GetString("V3051MessageIs", resourceCulture);
            }
        }

        internal static string V3051VerboseMessageAs {
            get {
                return ResourceManager.GetString("V3051VerboseMessageAs", resourceCulture);
            }
        }

        internal static string V3051VerboseMessageIs {
            get {
                return ResourceManager.GetString("V3051VerboseMessageIs", resourceCulture);
            }
        }

        internal static string V3052FormatMessage {
            get {
                return ResourceManager.GetString("V3052FormatMessage", resourceCulture);
            }
        }

        internal static string V3052Message {
            get {
                return ResourceManager.GetString("V3052Message", resourceCulture);
            }
        }

        internal static string V3053BinMessage {
            get {
                return ResourceManager.GetString("V3053BinMessage", resourceCulture);
            }
        }

        internal static string V3053IfMessage {
            get {
                return ResourceManager.GetString("V3053IfMessage", resourceCulture);
            }
        }

        internal static string V3054Message {
            get {
                return ResourceManager.GetString("V3054Message", resourceCulture);
            }
        }

        internal static string V3055CompareMessage {
            get {
                return ResourceManager.GetString("V3055CompareMessage", resourceCulture);
            }
        }

        internal static string V3055CompareVerboseMessage {
            get {
                return ResourceManager.GetString("V3055CompareVerboseMessage", resourceCulture);
            }
        }

        internal static string V3055Message {
            get {
                return ResourceManager.GetString("V3055Message", resourceCulture);
            }
        }

        internal static string V3055VerboseMessage {
            get {
                return ResourceManager.GetString("V3055VerboseMessage", resourceCulture);
            }
        }

        internal static string V3056Message {
            get {
                return ResourceManager.GetString("V3056Message", resourceCulture);
            }
        }

        internal static string V3057MessageItself {
            get {
                return ResourceManager.GetString("V3057MessageItself", resourceCulture);
            }
        }

        internal static string V3057MessageNonNegative {
            get {
                return ResourceManager.GetString("V3057MessageNonNegative", resourceCulture);
            }
        }

        internal static string V3057MessageNonNegativeInterproc {
            get {
                return ResourceManager.GetString("V3057MessageNonNegativeInterproc", resourceCulture);
            }
        }

        internal static string V3057MessageNonNegativeInterprocConstantArgument {
            get {
                return ResourceManager.GetString("V3057MessageNonNegativeInterprocConstantArgument", resourceCulture);
            }
        }

        internal static string V3057MessageNonNegativeInterprocProperty {
            get {
                return ResourceManager.GetString("V3057MessageNonNegativeInterprocProperty", resourceCulture);
            }
        }

        internal static string V3057MessageNonNegativeInterprocPropertyConstantArgument {
            get {
                return ResourceManager.GetString("V3057MessageNonNegativeInterprocPropertyConstantArgument", resourceCulture);
            }
        }

        internal static string V3057MessagePath {
            get {
                return ResourceManager.GetString("V3057MessagePath", resourceCulture);
            }
        }

        internal static string V3057MessagePathInterproc {
            get {
                return ResourceManager.GetString("V3057MessagePathInterproc", resourceCulture);
            }
        }

        internal static string V3057MessagePathInterprocProperty {
            get {
                return ResourceManager.GetString("V3057MessagePathInterprocProperty", resourceCulture);
            }
        }

        internal static string V3057MessagePositive {
            get {
                return ResourceManager.GetString("V3057MessagePositive", resourceCulture);
            }
        }

        internal static string V3057MessagePositiveInterproc {
            get {
                return ResourceManager.GetString("V3057MessagePositiveInterproc", resourceCulture);
            }
        }

        internal static string V3057MessagePositiveInterprocConstantArgument {
            get {
                return ResourceManager.GetString("V3057MessagePositiveInterprocConstantArgument", resourceCulture);
            }
        }

        internal static string V3057MessagePositiveInterprocProperty {
            get {
                return ResourceManager.GetString("V3057MessagePositiveInterprocProperty", resourceCulture);
            }
        }

        internal static string V3057MessagePositiveInterprocPropertyConstantArgument {
            get {
                return ResourceManager.GetString("V3057MessagePositiveInterprocPropertyConstantArgument", resourceCulture);
            }
        }

        internal static string V3057MessageRegex {
            get {
                return ResourceManager.GetString("V3057MessageRegex", resourceCulture);
            }
        }

        internal static string V3057MessageRegexInterproc {
            get {
                return ResourceManager.GetString("V3057MessageRegexInterproc", resourceCulture);
            }
        }

        internal static string V3057MessageRegexInterprocProperty {
            get {
                return ResourceManager.GetString("V3057MessageRegexInterprocProperty", resourceCulture);
            }
        }

        internal static string V3057VerboseMessageItself {
            get {
                return ResourceManager.GetString("V3057VerboseMessageItself", resourceCulture);
            }
        }

        internal static string V3057VerboseMessageNonNegativeLevel1 {
            get {
                return ResourceManager.GetString("V3057VerboseMessageNonNegativeLevel1", resourceCulture);
            }
        }

        internal static string V3057VerboseMessageNonNegativeLevel2 {
            get {
                return ResourceManager.GetString("V3057VerboseMessageNonNegativeLevel2", resourceCulture);
            }
        }

        internal static string V3057VerboseMessagePath {
            get {
                return ResourceManager.GetString("V3057VerboseMessagePath", resourceCulture);
            }
        }

        internal static string V3057VerboseMessagePositiveLevel1 {
            get {
                return ResourceManager.GetString("V3057VerboseMessagePositiveLevel1", resourceCulture);
            }
        }

        internal static string V3057VerboseMessagePositiveLevel2 {
            get {
                return ResourceManager.GetString("V3057VerboseMessagePositiveLevel2", resourceCulture);
            }
        }

        internal static string V3058Message {
            get {
                return ResourceManager.GetString("V3058Message", resourceCulture);
            }
        }

        internal static string V3059BitwiseOpMessage {
            get {
                return ResourceManager.GetString("V3059BitwiseOpMessage", resourceCulture);
            }
        }

        internal static string V3059BitwiseOpVerboseMessage {
            get {
                return ResourceManager.GetString("V3059BitwiseOpVerboseMessage", resourceCulture);
            }
        }

        internal static string V3059EnDeclMessage {
            get {
                return ResourceManager.GetString("V3059EnDeclMessage", resourceCulture);
            }
        }

        internal static string V3059EnDeclVerboseMessage {
            get {
                return ResourceManager.GetString("V3059EnDeclVerboseMessage", resourceCulture);
            }
        }

        internal static string V3060Message {
            get {
                return ResourceManager.GetString("V3060Message", resourceCulture);
            }
        }

        internal static string V3060VerboseMessage {
            get {
                return ResourceManager.GetString("V3060VerboseMessage", resourceCulture);
            }
        }

        internal static string V3061Message {
            get {
                return ResourceManager.GetString("V3061Message", resourceCulture);
            }
        }

        internal static string V3061VerboseMessage {
            get {
                return ResourceManager.GetString("V3061VerboseMessage", resourceCulture);
            }
        }

        internal static string V3062Message {
            get {
                return ResourceManager.GetString("V3062Message", resourceCulture);
            }
        }

        internal static string V3062VerboseMessage {
            get {
                return ResourceManager.GetString("V3062VerboseMessage", resourceCulture);
            }
        }

        internal static string V3063Message {
            get {
                return ResourceManager.GetString("V3063Message", resourceCulture);
            }
        }

        internal static string V3063VerboseMessage {
            get {
                return ResourceManager.GetString("V3063VerboseMessage", resourceCulture);
            }
        }

        internal static string V3064NotPreciseInterprocMessage {
            get {
                return ResourceManager.GetString("V3064NotPreciseInterprocMessage", resourceCulture);
            }
        }

        internal static string V3064NotPreciseMessage {
            get {
                return ResourceManager.GetString("V3064NotPreciseMessage", resourceCulture);
            }
        }

        internal static string V3064NotPrecisePropertyInterprocMessage {
            get {
                return ResourceManager.GetString("V3064NotPrecisePropertyInterprocMessage", resourceCulture);
            }
        }

        internal static string V3064NotPreciseVerboseMessage {
            get {
                return ResourceManager.GetString("V3064NotPreciseVerboseMessage", resourceCulture);
            }
        }

        internal static string V3064PreciseInterprocMessage {
            get {
                return ResourceManager.GetString("V3064PreciseInterprocMessage", resourceCulture);
            }
        }

        internal static string V3064PreciseMessage {
            get {
                return ResourceManager.GetString("V3064PreciseMessage", resourceCulture);
            }
        }

        internal static string V3064PrecisePropertyInterprocMessage {
            get {
                return ResourceManager.GetString("V3064PrecisePropertyInterprocMessage", resourceCulture);
            }
        }

        internal static string V3064PreciseVerboseMessage {
            get {
                return ResourceManager.GetString("V3064PreciseVerboseMessage", resourceCulture);
            }
        }

        internal static string V3064TaintMessage {
            get {
                return ResourceManager.GetString("V3064TaintMessage", resourceCulture);
            }
        }

        internal static string V3064TaintVerboseMessage {
            get {
                return ResourceManager.GetString("V3064TaintVerboseMessage", resourceCulture);
            }
        }

        internal static string V3065Message {
            get {
                return ResourceManager.GetString("V3065Message", resourceCulture);
            }
        }

        internal static string V3065VerboseMessage {
            get {
                return ResourceManager.GetString("V3065VerboseMessage", resourceCulture);
            }
        }

        internal static string V3066Message {
            get {
                return ResourceManager.GetString("V3066Message", resourceCulture);
            }
        }

        internal static string V3066VerboseMessage {
            get {
                return ResourceManager.GetString("V3066VerboseMessage", resourceCulture);
            }
        }

        internal static string V3067Message {
            get {
                return ResourceManager.GetString("V3067Message", resourceCulture);
            }
        }

        internal static string V3068Message {
            get {
                return ResourceManager.GetString("V3068Message", resourceCulture);
            }
        }

        internal static string V3068VerboseMessage {
            get {
                return ResourceManager.GetString("V3068VerboseMessage", resourceCulture);
            }
        }

        internal static string V3069Message {
            get {
                return ResourceManager.GetString("V3069Message", resourceCulture);
            }
        }

        internal static string V3070Message {
            get {
                return ResourceManager.GetString("V3070Message", resourceCulture);
            }
        }

        internal static string V3070OneVarMessage {
            get {
                return ResourceManager.GetString("V3070OneVarMessage", resourceCulture);
            }
        }

        internal static string V3070OneVarVerboseMessage {
            get {
                return ResourceManager.GetString("V3070OneVarVerboseMessage", resourceCulture);
            }
        }

        internal static string V3070VerboseMessage {
            get {
                return ResourceManager.GetString("V3070VerboseMessage", resourceCulture);
            }
        }

        internal static string V3071Message {
            get {
                return ResourceManager.GetString("V3071Message", resourceCulture);
            }
        }

        internal static string V3071VerboseMessage {
            get {
                return ResourceManager.GetString("V3071VerboseMessage", resourceCulture);
            }
        }

        internal static string V3072Message {
            get {
                return ResourceManager.GetString("V3072Message", resourceCulture);
            }
        }

        internal static string V3073Message {
            get {
                return ResourceManager.GetString("V3073Message", resourceCulture);
            }
        }

        internal static string V3074Message {
            get {
                return ResourceManager.GetString("V3074Message", resourceCulture);
            }
        }

        internal static string V3075Message {
            get {
                return ResourceManager.GetString("V3075Message", resourceCulture);
            }
        }

        internal static string V3075VerboseMessage {
            get {
                return ResourceManager.GetString("V3075VerboseMessage", resourceCulture);
            }
        }

        internal static string V3076Message {
            get {
                return ResourceManager.GetString("V3076Message", resourceCulture);
            }
        }

        internal static string V3076VerboseMessage {
            get {
                return ResourceManager.GetString("V3076VerboseMessage", resourceCulture);
            }
        }

        internal static string V3077EventMessage {
            get {
                return ResourceManager.GetString("V3077EventMessage", resourceCulture);
            }
        }

        internal static string V3077EventVerboseMessage {
            get {
                return ResourceManager.GetString("V3077EventVerboseMessage", resourceCulture);
            }
        }

        internal static string V3077SetMessage {
            get {
                return ResourceManager.GetString("V3077SetMessage", resourceCulture);
            }
        }

        internal static string V3077SetVerboseMessage {
            get {
                return ResourceManager.GetString("V3077SetVerboseMessage", resourceCulture);
            }
        }

        internal static string V3078ClauseMessage {
            get {
                return ResourceManager.GetString("V3078ClauseMessage", resourceCulture);
            }
        }

        internal static string V3078InvocationMessage {
            get {
                return ResourceManager.GetString("V3078InvocationMessage", resourceCulture);
            }
        }

        internal static string V3079Message {
            get {
                return ResourceManager.GetString("V3079Message", resourceCulture);
            }
        }

        internal static string V3079VerboseMessage {
            get {
                return ResourceManager.GetString("V3079VerboseMessage", resourceCulture);
            }
        }

        internal static string V3080InsideMethodReturnValue {
            get {
                return ResourceManager.GetString("V3080InsideMethodReturnValue", resourceCulture);
            }
        }

        internal static string V3080InsideMethodReturnValueVerbose {
            get {
                return ResourceManager.GetString("V3080InsideMethodReturnValueVerbose", resourceCulture);
            }
        }

        internal static string V3080Message {
            get {
                return ResourceManager.GetString("V3080Message", resourceCulture);
            }
        }

        internal static string V3080MessageInsideMethod {
            get {
                return ResourceManager.GetString("V3080MessageInsideMethod", resourceCulture);
            }
        }

        internal static string V3080MessageInsideMethodVerbose {
            get {
                return ResourceManager.GetString("V3080MessageInsideMethodVerbose", resourceCulture);
            }
        }

        internal static string V3080MessageInsideProp {
            get {
                return ResourceManager.GetString("V3080MessageInsideProp", resourceCulture);
            }
        }

        internal static string V3080MessageInsidePropVerbose {
            get {
                return ResourceManager.GetString("V3080MessageInsidePropVerbose", resourceCulture);
            }
        }

        internal static string V3080MessageInvocation {
            get {
                return ResourceManager.GetString("V3080MessageInvocation", resourceCulture);
            }
        }

        internal static string V3080VerboseMessage {
            get {
                return ResourceManager.GetString("V3080VerboseMessage", resourceCulture);
            }
        }

        internal static string V3081Message {
            get {
                return ResourceManager.GetString("V3081Message", resourceCulture);
            }
        }

        internal static string V3082Message {
            get {
                return ResourceManager.GetString("V3082Message", resourceCulture);
            }
        }

        internal static string V3082VerboseMessage {
            get {
                return ResourceManager.GetString("V3082VerboseMessage", resourceCulture);
            }
        }

        internal static string V3083Message {
            get {
                return ResourceManager.GetString("V3083Message", resourceCulture);
            }
        }

        internal static string V3083VerboseMessage {
            get {
                return ResourceManager.GetString("V3083VerboseMessage", resourceCulture);
            }
        }

        internal static string V3084Message {
            get {
                return ResourceManager.GetString("V3084Message", resourceCulture);
            }
        }

        internal static string V3085Message {
            get {
                return ResourceManager.GetString("V3085Message", resourceCulture);
            }
        }

        internal static string V3085VerboseMessage {
            get {
                return ResourceManager.GetString("V3085VerboseMessage", resourceCulture);
            }
        }

        internal static string V3086Message {
            get {
                return ResourceManager.GetString("V3086Message", resourceCulture);
            }
        }

        internal static string V3086VerboseMessage {
            get {
                return ResourceManager.GetString("V3086VerboseMessage", resourceCulture);
            }
        }

        internal static string V3087Message {
            get {
                return ResourceManager.GetString("V3087Message", resourceCulture);
            }
        }

        internal static string V3087VerboseMessage {
            get {
                return ResourceManager.GetString("V3087VerboseMessage", resourceCulture);
            }
        }

        internal static string V3088Message {
            get {
                return ResourceManager.GetString("V3088Message", resourceCulture);
            }
        }

        internal static string V3088VerboseMessage {
            get {
                return ResourceManager.GetString("V3088VerboseMessage", resourceCulture);
            }
        }

        internal static string V3089ConstructorMessage {
            get {
                return ResourceManager.GetString("V3089ConstructorMessage", resourceCulture);
            }
        }

        internal static string V3089FieldMessage {
            get {
                return ResourceManager.GetString("V3089FieldMessage", resourceCulture);
            }
        }
        
       internal static string V3090BoxingValObjMessage {
            get {
                return ResourceManager.GetString("V3090BoxingValObjMessage", resourceCulture);
            }
        }

        internal static string V3090MessagePublicMember {
            get {
                return ResourceManager.GetString("V3090MessagePublicMember", resourceCulture);
            }
        }

        internal static string V3090MessageThis {
            get {
                return ResourceManager.GetString("V3090MessageThis", resourceCulture);
            }
        }

        internal static string V3090MessageType {
            get {
                return ResourceManager.GetString("V3090MessageType", resourceCulture);
            }
        }

        internal static string V3090MessageWeakIdentity {
            get {
                return ResourceManager.GetString("V3090MessageWeakIdentity", resourceCulture);
            }
        }

        internal static string V3090ObjectCreation {
            get {
                return ResourceManager.GetString("V3090ObjectCreation", resourceCulture);
            }
        }

        internal static string V3090VerboseMessagePublicMember {
            get {
                return ResourceManager.GetString("V3090VerboseMessagePublicMember", resourceCulture);
            }
        }

        internal static string V3091Message {
            get {
                return ResourceManager.GetString("V3091Message", resourceCulture);
            }
        }

        internal static string V3091VerboseMessage {
            get {
                return ResourceManager.GetString("V3091VerboseMessage", resourceCulture);
            }
        }

        internal static string V3092Message {
            get {
                return ResourceManager.GetString("V3092Message", resourceCulture);
            }
        }

        internal static string V3092VerboseMessage {
            get {
                return ResourceManager.GetString("V3092VerboseMessage", resourceCulture);
            }
        }

        internal static string V3093Message {
            get {
                return ResourceManager.GetString("V3093Message", resourceCulture);
            }
        }

        internal static string V3094Message {
            get {
                return ResourceManager.GetString("V3094Message", resourceCulture);
            }
        }

        internal static string V3094VerboseMessage {
            get {
                return ResourceManager.GetString("V3094VerboseMessage", resourceCulture);
            }
        }

        internal static string V3095Message {
            get {
                return ResourceManager.GetString("V3095Message", resourceCulture);
            }
        }

        internal static string V3095VerboseMessage {
            get {
                return ResourceManager.GetString("V3095VerboseMessage", resourceCulture);
            }
        }

        internal static string V3096Message {
            get {
                return ResourceManager.GetString("V3096Message", resourceCulture);
            }
        }

        internal static string V3096VerboseMessage {
            get {
                return ResourceManager.GetString("V3096VerboseMessage", resourceCulture);
            }
        }

        internal static string V3097Message {
            get {
                return ResourceManager.GetString("V3097Message", resourceCulture);
            }
        }

        internal static string V3097VerboseMessage {
            get {
                return ResourceManager.GetString("V3097VerboseMessage", resourceCulture);
            }
        }

        internal static string V3098Message {
            get {
                return ResourceManager.GetString("V3098Message", resourceCulture);
            }
        }

        internal static string V3099Message {
            get {
                return ResourceManager.GetString("V3099Message", resourceCulture);
            }
        }

        internal static string V3100Message {
            get {
                return ResourceManager.GetString("V3100Message", resourceCulture);
            }
        }

        internal static string V3100VerboseMessage {
            get {
                return ResourceManager.GetString("V3100VerboseMessage", resourceCulture);
            }
        }

        internal static string V3101Message {
            get {
                return ResourceManager.GetString("V3101Message", resourceCulture);
            }
        }

        internal static string V3102Message {
            get {
                return ResourceManager.GetString("V3102Message", resourceCulture);
            }
        }

        internal static string V3102VerboseMessage {
            get {
                return ResourceManager.GetString("V3102VerboseMessage", resourceCulture);
            }
        }

        internal static string V3103PrivateAccessMessage {
            get {
                return ResourceManager.GetString("V3103PrivateAccessMessage", resourceCulture);
            }
        }

        internal static string V3103PrivateAccessVerboseMessage {
            get {
                return ResourceManager.GetString("V3103PrivateAccessVerboseMessage", resourceCulture);
            }
        }

        internal static string V3103PublicAccessMessage {
            get {
                return ResourceManager.GetString("V3103PublicAccessMessage", resourceCulture);
            }
        }

        internal static string V3103PublicAccessVerboseMessage {
            get {
                return ResourceManager.GetString("V3103PublicAccessVerboseMessage", resourceCulture);
            }
        }

        internal static string V3104Message {
            get {
                return ResourceManager.GetString("V3104Message", resourceCulture);
            }
        }

        internal static string V3104VerboseMessage {
            get {
                return ResourceManager.GetString("V3104VerboseMessage", resourceCulture);
            }
        }

        internal static string V3105Message {
            get {
                return ResourceManager.GetString("V3105Message", resourceCulture);
            }
        }

        internal static string V3105MessageInterprocedural {
            get {
                return ResourceManager.GetString("V3105MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V3105MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V3105MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V3105MessageLibMethodInvocation {
            get {
                return ResourceManager.GetString("V3105MessageLibMethodInvocation", resourceCulture);
            }
        }

        internal static string V3105MessageLibMethodInvocationVerbose {
            get {
                return ResourceManager.GetString("V3105MessageLibMethodInvocationVerbose", resourceCulture);
            }
        }

        internal static string V3105MessageVerboseInterprocedural {
            get {
                return ResourceManager.GetString("V3105MessageVerboseInterprocedural", resourceCulture);
            }
        }

        internal static string V3105MessageVerboseInterproceduralProperty {
            get {
                return ResourceManager.GetString("V3105MessageVerboseInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V3105VerboseMessage {
            get {
                return ResourceManager.GetString("V3105VerboseMessage", resourceCulture);
            }
        }

        internal static string V3106InterprocMessage {
            get {
                return ResourceManager.GetString("V3106InterprocMessage", resourceCulture);
            }
        }

        internal static string V3106InterprocMessageProperty {
            get {
                return ResourceManager.GetString("V3106InterprocMessageProperty", resourceCulture);
            }
        }

        internal static string V3106NonPreciseIndex {
            get {
                return ResourceManager.GetString("V3106NonPreciseIndex", resourceCulture);
            }
        }

        internal static string V3106OverrunMessage {
            get {
                return ResourceManager.GetString("V3106OverrunMessage", resourceCulture);
            }
        }

        internal static string V3106PreciseIndex {
            get {
                return ResourceManager.GetString("V3106PreciseIndex", resourceCulture);
            }
        }

        internal static string V3106UnderrunMessage {
            get {
                return ResourceManager.GetString("V3106UnderrunMessage", resourceCulture);
            }
        }

        internal static string V3107Message {
            get {
                return ResourceManager.GetString("V3107Message", resourceCulture);
            }
        }

        internal static string V3107VerboseMessage {
            get {
                return ResourceManager.GetString("V3107VerboseMessage", resourceCulture);
            }
        }

        internal static string V3108Message1 {
            get {
                return ResourceManager.GetString("V3108Message1", resourceCulture);
            }
        }

        internal static string V3108Message2 {
            get {
                return ResourceManager.GetString("V3108Message2", resourceCulture);
            }
        }

        internal static string V3109Message {
            get {
                return ResourceManager.GetString("V3109Message", resourceCulture);
            }
        }

        internal static string V3109VerboseMessage {
            get {
                return ResourceManager.GetString("V3109VerboseMessage", resourceCulture);
            }
        }

        internal static string V3110Message {
            get {
                return ResourceManager.GetString("V3110Message", resourceCulture);
            }
        }

        internal static string V3110VerboseMessage {
            get {
                return ResourceManager.GetString("V3110VerboseMessage", resourceCulture);
            }
        }

        internal static string V3111Message {
            get {
                return ResourceManager.GetString("V3111Message", resourceCulture);
            }
        }

        internal static string V3111VerboseMessage {
            get {
                return ResourceManager.GetString("V3111VerboseMessage", resourceCulture);
            }
        }

        internal static string V3112Message {
            get {
                return ResourceManager.GetString("V3112Message", resourceCulture);
            }
        }

        internal static string V3112VerboseMessage {
            get {
                return ResourceManager.GetString("V3112VerboseMessage", resourceCulture);
            }
        }

        internal static string V3113Message {
            get {
                return ResourceManager.GetString("V3113Message", resourceCulture);
            }
        }

        internal static string V3113VerboseMessage {
            get {
                return ResourceManager.GetString("V3113VerboseMessage", resourceCulture);
            }
        }

        internal static string V3114Message {
            get {
                return ResourceManager.GetString("V3114Message", resourceCulture);
            }
        }

        internal static string V3114VerboseMessage {
            get {
                return ResourceManager.GetString("V3114VerboseMessage", resourceCulture);
            }
        }

        internal static string V3115Message1 {
            get {
                return ResourceManager.GetString("V3115Message1", resourceCulture);
            }
        }

        internal static string V3115Message2 {
            get {
                return ResourceManager.GetString("V3115Message2", resourceCulture);
            }
        }

        internal static string V3116Message {
            get {
                return ResourceManager.GetString("V3116Message", resourceCulture);
            }
        }

        internal static string V3117Message1 {
            get {
                return ResourceManager.GetString("V3117Message1", resourceCulture);
            }
        }

        internal static string V3117Message2 {
            get {
                return ResourceManager.GetString("V3117Message2", resourceCulture);
            }
        }

        internal static string V3117VerboseMessage1 {
            get {
                return ResourceManager.GetString("V3117VerboseMessage1", resourceCulture);
            }
        }

        internal static string V3117VerboseMessage2 {
            get {
                return ResourceManager.GetString("V3117VerboseMessage2", resourceCulture);
            }
        }

        internal static string V3118Message {
            get {
                return ResourceManager.GetString("V3118Message", resourceCulture);
            }
        }

        internal static string V3118VerboseMessage {
            get {
                return ResourceManager.GetString("V3118VerboseMessage", resourceCulture);
            }
        }

        internal static string V3119Message1 {
            get {
                return ResourceManager.GetString("V3119Message1", resourceCulture);
            }
        }

        internal static string V3119Message2 {
            get {
                return ResourceManager.GetString("V3119Message2", resourceCulture);
            }
        }

        internal static string V3119VerboseMessage1 {
            get {
                return ResourceManager.GetString("V3119VerboseMessage1", resourceCulture);
            }
        }

        internal static string V3119VerboseMessage2 {
            get {
                return ResourceManager.GetString("V3119VerboseMessage2", resourceCulture);
            }
        }

        internal static string V3120Message {
            get {
                return ResourceManager.GetString("V3120Message", resourceCulture);
            }
        }

        internal static string V3120VerboseMessage {
            get {
                return ResourceManager.GetString("V3120VerboseMessage", resourceCulture);
            }
        }

        internal static string V3121Message {
            get {
                return ResourceManager.GetString("V3121Message", resourceCulture);
            }
        }

        internal static string V3121VerboseMessage {
            get {
                return ResourceManager.GetString("V3121VerboseMessage", resourceCulture);
            }
        }

        internal static string V3122Message {
            get {
                return ResourceManager.GetString("V3122Message", resourceCulture);
            }
        }

        internal static string V3122VerboseMessage {
            get {
                return ResourceManager.GetString("V3122VerboseMessage", resourceCulture);
            }
        }

        internal static string V3123MessageCoalesce {
            get {
                return ResourceManager.GetString("V3123MessageCoalesce", resourceCulture);
            }
        }

        internal static string V3123MessageConditionalCondition {
            get {
                return ResourceManager.GetString("V3123MessageConditionalCondition", resourceCulture);
            }
        }

        internal static string V3123MessageConditionalWhenFalse {
            get {
                return ResourceManager.GetString("V3123MessageConditionalWhenFalse", resourceCulture);
            }
        }

        internal static string V3124Message {
            get {
                return ResourceManager.GetString("V3124Message", resourceCulture);
            }
        }

        internal static string V3124VerboseMessage {
            get {
                return ResourceManager.GetString("V3124VerboseMessage", resourceCulture);
            }
        }

        internal static string V3125BranchesMessage {
            get {
                return ResourceManager.GetString("V3125BranchesMessage", resourceCulture);
            }
        }

        internal static string V3125BranchesVerboseMessage {
            get {
                return ResourceManager.GetString("V3125BranchesVerboseMessage", resourceCulture);
            }
        }

        internal static string V3125Message {
            get {
                return ResourceManager.GetString("V3125Message", resourceCulture);
            }
        }

        internal static string V3125VerboseMessage {
            get {
                return ResourceManager.GetString("V3125VerboseMessage", resourceCulture);
            }
        }

        internal static string V3126Message {
            get {
                return ResourceManager.GetString("V3126Message", resourceCulture);
            }
        }

        internal static string V3126VerboseMessage {
            get {
                return ResourceManager.GetString("V3126VerboseMessage", resourceCulture);
            }
        }

        internal static string V3127Message {
            get {
                return ResourceManager.GetString("V3127Message", resourceCulture);
            }
        }

        internal static string V3127VerboseMessage {
            get {
                return ResourceManager.GetString("V3127VerboseMessage", resourceCulture);
            }
        }

        internal static string V3128Message {
            get {
                return ResourceManager.GetString("V3128Message", resourceCulture);
            }
        }

        internal static string V3129Message {
            get {
                return ResourceManager.GetString("V3129Message", resourceCulture);
            }
        }

        internal static string V3130Message {
            get {
                return ResourceManager.GetString("V3130Message", resourceCulture);
            }
        }

        internal static string V3131Message {
            get {
                return ResourceManager.GetString("V3131Message", resourceCulture);
            }
        }

        internal static string V3131VerboseMessage {
            get {
                return ResourceManager.GetString("V3131VerboseMessage", resourceCulture);
            }
        }

        internal static string V3132Message {
            get {
                return ResourceManager.GetString("V3132Message", resourceCulture);
            }
        }

        internal static string V3133Message {
            get {
                return ResourceManager.GetString("V3133Message", resourceCulture);
            }
        }

        internal static string V3133VerboseMessage {
            get {
                return ResourceManager.GetString("V3133VerboseMessage", resourceCulture);
            }
        }

        internal static string V3134Message {
            get {
                return ResourceManager.GetString("V3134Message", resourceCulture);
            }
        }

        internal static string V3134MessageNegative {
            get {
                return ResourceManager.GetString("V3134MessageNegative", resourceCulture);
            }
        }

        internal static string V3134VerboseMessage {
            get {
                return ResourceManager.GetString("V3134VerboseMessage", resourceCulture);
            }
        }

        internal static string V3135VerboseMessage {
            get {
                return ResourceManager.GetString("V3135VerboseMessage", resourceCulture);
            }
        }

        internal static string V3136Message {
            get {
                return ResourceManager.GetString("V3136Message", resourceCulture);
            }
        }

        internal static string V3137Message {
            get {
                return ResourceManager.GetString("V3137Message", resourceCulture);
            }
        }

        internal static string V3137VerboseMessage {
            get {
                return ResourceManager.GetString("V3137VerboseMessage", resourceCulture);
            }
        }

        internal static string V3138Message {
            get {
                return ResourceManager.GetString("V3138Message", resourceCulture);
            }
        }

        internal static string V3138VerboseMessage {
            get {
                return ResourceManager.GetString("V3138VerboseMessage", resourceCulture);
            }
        }

        internal static string V3139Message {
            get {
                return ResourceManager.GetString("V3139Message", resourceCulture);
            }
        }

        internal static string V3140Message {
            get {
                return ResourceManager.GetString("V3140Message", resourceCulture);
            }
        }

        internal static string V3140VerboseMessage {
            get {
                return ResourceManager.GetString("V3140VerboseMessage", resourceCulture);
            }
        }

        internal static string V3141Message {
            get {
                return ResourceManager.GetString("V3141Message", resourceCulture);
            }
        }

        internal static string V3141MessageVerbose {
            get {
                return ResourceManager.GetString("V3141MessageVerbose", resourceCulture);
            }
        }

        internal static string V3141MethodMessage {
            get {
                return ResourceManager.GetString("V3141MethodMessage", resourceCulture);
            }
        }

        internal static string V3141MethodMessageVerbose {
            get {
                return ResourceManager.GetString("V3141MethodMessageVerbose", resourceCulture);
            }
        }

        internal static string V3141PropertyMessage {
            get {
                return ResourceManager.GetString("V3141PropertyMessage", resourceCulture);
            }
        }

        internal static string V3141PropertyMessageVerbose {
            get {
                return ResourceManager.GetString("V3141PropertyMessageVerbose", resourceCulture);
            }
        }

        internal static string V3142Message {
            get {
                return ResourceManager.GetString("V3142Message", resourceCulture);
            }
        }

        internal static string V3143Message {
            get {
                return ResourceManager.GetString("V3143Message", resourceCulture);
            }
        }

        internal static string V3144Message {
            get {
                return ResourceManager.GetString("V3144Message", resourceCulture);
            }
        }

        internal static string V3144Message_WeakCopyleft {
            get {
                return ResourceManager.GetString("V3144Message_WeakCopyleft", resourceCulture);
            }
        }

        internal static string V3145Message {
            get {
                return ResourceManager.GetString("V3145Message", resourceCulture);
            }
        }

        internal static string V3145MessageIsAlive {
            get {
                return ResourceManager.GetString("V3145MessageIsAlive", resourceCulture);
            }
        }

        internal static string V3145VerboseMessage {
            get {
                return ResourceManager.GetString("V3145VerboseMessage", resourceCulture);
            }
        }

        internal static string V3145VerboseMessageIsAlive {
            get {
                return ResourceManager.GetString("V3145VerboseMessageIsAlive", resourceCulture);
            }
        }

        internal static string V3146Message {
            get {
                return ResourceManager.GetString("V3146Message", resourceCulture);
            }
        }

        internal static string V3146MessageMethod {
            get {
                return ResourceManager.GetString("V3146MessageMethod", resourceCulture);
            }
        }

        internal static string V3146MessageMethodAtSite {
            get {
                return ResourceManager.GetString("V3146MessageMethodAtSite", resourceCulture);
            }
        }

        internal static string V3146MessageMethodVerbose {
            get {
                return ResourceManager.GetString("V3146MessageMethodVerbose", resourceCulture);
            }
        }

        internal static string V3146MessageProp {
            get {
                return ResourceManager.GetString("V3146MessageProp", resourceCulture);
            }
        }

        internal static string V3146MessagePropVerbose {
            get {
                return ResourceManager.GetString("V3146MessagePropVerbose", resourceCulture);
            }
        }

        internal static string V3146MessageVerbose {
            get {
                return ResourceManager.GetString("V3146MessageVerbose", resourceCulture);
            }
        }

        internal static string V3147Message {
            get {
                return ResourceManager.GetString("V3147Message", resourceCulture);
            }
        }

        internal static string V3147MessageVerbose {
            get {
                return ResourceManager.GetString("V3147MessageVerbose", resourceCulture);
            }
        }

        internal static string V3148Message {
            get {
                return ResourceManager.GetString("V3148Message", resourceCulture);
            }
        }

        internal static string V3148MessageMethod {
            get {
                return ResourceManager.GetString("V3148MessageMethod", resourceCulture);
            }
        }

        internal static string V3148MessageMethodVerbose {
            get {
                return ResourceManager.GetString("V3148MessageMethodVerbose", resourceCulture);
            }
        }

        internal static string V3148MessageProp {
            get {
                return ResourceManager.GetString("V3148MessageProp", resourceCulture);
            }
        }

        internal static string V3148MessagePropVerbose {
            get {
                return ResourceManager.GetString("V3148MessagePropVerbose", resourceCulture);
            }
        }

        internal static string V3148MessageVerbose {
            get {
                return ResourceManager.GetString("V3148MessageVerbose", resourceCulture);
            }
        }

        internal static string V3149Message {
            get {
                return ResourceManager.GetString("V3149Message", resourceCulture);
            }
        }

        internal static string V3149MessageMethod {
            get {
                return ResourceManager.GetString("V3149MessageMethod", resourceCulture);
            }
        }

        internal static string V3149MessageMethodVerbose {
            get {
                return ResourceManager.GetString("V3149MessageMethodVerbose", resourceCulture);
            }
        }

        internal static string V3149MessageProp {
            get {
                return ResourceManager.GetString("V3149MessageProp", resourceCulture);
            }
        }

        internal static string V3149MessagePropVerbose {
            get {
                return ResourceManager.GetString("V3149MessagePropVerbose", resourceCulture);
            }
        }

        internal static string V3149MessageVerbose {
            get {
                return ResourceManager.GetString("V3149MessageVerbose", resourceCulture);
            }
        }

        internal static string V3150Message {
            get {
                return ResourceManager.GetString("V3150Message", resourceCulture);
            }
        }

        internal static string V3151Message {
            get {
                return ResourceManager.GetString("V3151Message", resourceCulture);
            }
        }

        internal static string V3151MessageMethod {
            get {
                return ResourceManager.GetString("V3151MessageMethod", resourceCulture);
            }
        }

        internal static string V3151MessageMethodVerbose {
            get {
                return ResourceManager.GetString("V3151MessageMethodVerbose", resourceCulture);
            }
        }

        internal static string V3151MessageProp {
            get {
                return ResourceManager.GetString("V3151MessageProp", resourceCulture);
            }
        }

        internal static string V3151MessagePropVerbose {
            get {
                return ResourceManager.GetString("V3151MessagePropVerbose", resourceCulture);
            }
        }

        internal static string V3151MessageRanges {
            get {
                return ResourceManager.GetString("V3151MessageRanges", resourceCulture);
            }
        }

        internal static string V3151MessageRangesVerbose {
            get {
                return ResourceManager.GetString("V3151MessageRangesVerbose", resourceCulture);
            }
        }

        internal static string V3151MessageVerbose {
            get {
                return ResourceManager.GetString("V3151MessageVerbose", resourceCulture);
            }
        }

        internal static string V3152Message {
            get {
                return ResourceManager.GetString("V3152Message", resourceCulture);
            }
        }

        internal static string V3152MessageMethod {
            get {
                return ResourceManager.GetString("V3152MessageMethod", resourceCulture);
            }
        }

        internal static string V3152MessageMethodVerbose {
            get {
                return ResourceManager.GetString("V3152MessageMethodVerbose", resourceCulture);
            }
        }

        internal static string V3152MessageProp {
            get {
                return ResourceManager.GetString("V3152MessageProp", resourceCulture);
            }
        }

        internal static string V3152MessagePropVerbose {
            get {
                return ResourceManager.GetString("V3152MessagePropVerbose", resourceCulture);
            }
        }

        internal static string V3152MessageRanges {
            get {
                return ResourceManager.GetString("V3152MessageRanges", resourceCulture);
            }
        }

        internal static string V3152MessageRangesVerbose {
            get {
                return ResourceManager.GetString("V3152MessageRangesVerbose", resourceCulture);
            }
        }

        internal static string V3152MessageVerbose {
            get {
                return ResourceManager.GetString("V3152MessageVerbose", resourceCulture);
            }
        }

        internal static string V3153ForeachMessage {
            get {
                return ResourceManager.GetString("V3153ForeachMessage", resourceCulture);
            }
        }

        internal static string V3153ForeachMessageVerbose {
            get {
                return ResourceManager.GetString("V3153ForeachMessageVerbose", resourceCulture);
            }
        }

        internal static string V3153Message {
            get {
                return ResourceManager.GetString("V3153Message", resourceCulture);
            }
        }

        internal static string V3153MessageVerbose {
            get {
                return ResourceManager.GetString("V3153MessageVerbose", resourceCulture);
            }
        }

        internal static string V3154Message {
            get {
                return ResourceManager.GetString("V3154Message", resourceCulture);
            }
        }

        internal static string V3154MessageVerbose {
            get {
                return ResourceManager.GetString("V3154MessageVerbose", resourceCulture);
            }
        }

        internal static string V3155Message {
            get {
                return ResourceManager.GetString("V3155Message", resourceCulture);
            }
        }

        internal static string V3155MessageEqual {
            get {
                return ResourceManager.GetString("V3155MessageEqual", resourceCulture);
            }
        }

        internal static string V3155MessageEqualVerbose {
            get {
                return ResourceManager.GetString("V3155MessageEqualVerbose", resourceCulture);
            }
        }

        internal static string V3155MessageLiteral {
            get {
                return ResourceManager.GetString("V3155MessageLiteral", resourceCulture);
            }
        }

        internal static string V3155MessageVerbose {
            get {
                return ResourceManager.GetString("V3155MessageVerbose", resourceCulture);
            }
        }

        internal static string V3156Message {
            get {
                return ResourceManager.GetString("V3156Message", resourceCulture);
            }
        }

        internal static string V3156MessageInterProcedural {
            get {
                return ResourceManager.GetString("V3156MessageInterProcedural", resourceCulture);
            }
        }

        internal static string V3156MessageInterProceduralVerbose {
            get {
                return ResourceManager.GetString("V3156MessageInterProceduralVerbose", resourceCulture);
            }
        }

        internal static string V3156MessageVerbose {
            get {
                return ResourceManager.GetString("V3156MessageVerbose", resourceCulture);
            }
        }

        internal static string V3157MessageDivision {
            get {
                return ResourceManager.GetString("V3157MessageDivision", resourceCulture);
            }
        }

        internal static string V3157MessageDivisionVerbose {
            get {
                return ResourceManager.GetString("V3157MessageDivisionVerbose", resourceCulture);
            }
        }

        internal static string V3157MessageModulo {
            get {
                return ResourceManager.GetString("V3157MessageModulo", resourceCulture);
            }
        }

        internal static string V3157MessageModuloVerbose {
            get {
                return ResourceManager.GetString("V3157MessageModuloVerbose", resourceCulture);
            }
        }

        internal static string V3158Message {
            get {
                return ResourceManager.GetString("V3158Message", resourceCulture);
            }
        }

        internal static string V3158MessageVerbose {
            get {
                return ResourceManager.GetString("V3158MessageVerbose", resourceCulture);
            }
        }

        internal static string V3159Message {
            get {
                return ResourceManager.GetString("V3159Message", resourceCulture);
            }
        }

        internal static string V3159MessageVerbose {
            get {
                return ResourceManager.GetString("V3159MessageVerbose", resourceCulture);
            }
        }

        internal static string V3160Message {
            get {
                return ResourceManager.GetString("V3160Message", resourceCulture);
            }
        }

        internal static string V3160MessageVerbose {
            get {
                return ResourceManager.GetString("V3160MessageVerbose", resourceCulture);
            }
        }

        internal static string V3161MessageBase {
            get {
                return ResourceManager.GetString("V3161MessageBase", resourceCulture);
            }
        }

        internal static string V3161MessageBaseGeneric {
            get {
                return ResourceManager.GetString("V3161MessageBaseGeneric", resourceCulture);
            }
        }

        internal static string V3161MessageBaseGenericPlural {
            get {
                return ResourceManager.GetString("V3161MessageBaseGenericPlural", resourceCulture);
            }
        }

        internal static string V3161MessageBothArguments {
            get {
                return ResourceManager.GetString("V3161MessageBothArguments", resourceCulture);
            }
        }

        internal static string V3161MessageTheFirstArgument {
            get {
                return ResourceManager.GetString("V3161MessageTheFirstArgument", resourceCulture);
            }
        }

        internal static string V3161MessageTheSecondArgument {
            get {
                return ResourceManager.GetString("V3161MessageTheSecondArgument", resourceCulture);
            }
        }

        internal static string V3162Message {
            get {
                return ResourceManager.GetString("V3162Message", resourceCulture);
            }
        }

        internal static string V3162MessageVerbose {
            get {
                return ResourceManager.GetString("V3162MessageVerbose", resourceCulture);
            }
        }

        internal static string V3163MessageCatch {
            get {
                return ResourceManager.GetString("V3163MessageCatch", resourceCulture);
            }
        }

        internal static string V3163MessageFinally {
            get {
                return ResourceManager.GetString("V3163MessageFinally", resourceCulture);
            }
        }

        internal static string V3164Message {
            get {
                return ResourceManager.GetString("V3164Message", resourceCulture);
            }
        }

        internal static string V3165MessageCharExpression {
            get {
                return ResourceManager.GetString("V3165MessageCharExpression", resourceCulture);
            }
        }

        internal static string V3165MessageCharExpressionVerbose {
            get {
                return ResourceManager.GetString("V3165MessageCharExpressionVerbose", resourceCulture);
            }
        }

        internal static string V3165MessageCharLiteral {
            get {
                return ResourceManager.GetString("V3165MessageCharLiteral", resourceCulture);
            }
        }

        internal static string V3166Message {
            get {
                return ResourceManager.GetString("V3166Message", resourceCulture);
            }
        }

        internal static string V3166MessageVerbose {
            get {
                return ResourceManager.GetString("V3166MessageVerbose", resourceCulture);
            }
        }

        internal static string V3167Message {
            get {
                return ResourceManager.GetString("V3167Message", resourceCulture);
            }
        }

        internal static string V3168Message {
            get {
                return ResourceManager.GetString("V3168Message", resourceCulture);
            }
        }

        internal static string V3168MessageInterprocedural {
            get {
                return ResourceManager.GetString("V3168MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V3168MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V3168MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V3168MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V3168MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V3168MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V3168MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V3168MessageVerbose {
            get {
                return ResourceManager.GetString("V3168MessageVerbose", resourceCulture);
            }
        }

        internal static string V3169Message {
            get {
                return ResourceManager.GetString("V3169Message", resourceCulture);
            }
        }

        internal static string V3169MessageVerbose {
            get {
                return ResourceManager.GetString("V3169MessageVerbose", resourceCulture);
            }
        }

        internal static string V3170Message {
            get {
                return ResourceManager.GetString("V3170Message", resourceCulture);
            }
        }

        internal static string V3170MessageVerbose {
            get {
                return ResourceManager.GetString("V3170MessageVerbose", resourceCulture);
            }
        }

        internal static string V3171InterprocMessage {
            get {
                return ResourceManager.GetString("V3171InterprocMessage", resourceCulture);
            }
        }

        internal static string V3171InterprocMessageProperty {
            get {
                return ResourceManager.GetString("V3171InterprocMessageProperty", resourceCulture);
            }
        }

        internal static string V3171InterprocMessagePropertyVerbose {
            get {
                return ResourceManager.GetString("V3171InterprocMessagePropertyVerbose", resourceCulture);
            }
        }

        internal static string V3171InterprocMessageVerbose {
            get {
                return ResourceManager.GetString("V3171InterprocMessageVerbose", resourceCulture);
            }
        }

        internal static string V3171Message {
            get {
                return ResourceManager.GetString("V3171Message", resourceCulture);
            }
        }

        internal static string V3171MessageVerbose {
            get {
                return ResourceManager.GetString("V3171MessageVerbose", resourceCulture);
            }
        }

        internal static string V3172MessageElse {
            get {
                return ResourceManager.GetString("V3172MessageElse", resourceCulture);
            }
        }

        internal static string V3172MessageFor {
            get {
                return ResourceManager.GetString("V3172MessageFor", resourceCulture);
            }
        }

        internal static string V3172MessageForEach {
            get {
                return ResourceManager.GetString("V3172MessageForEach", resourceCulture);
            }
        }

        internal static string V3172MessageIf {
            get {
                return ResourceManager.GetString("V3172MessageIf", resourceCulture);
            }
        }

        internal static string V3172MessageWhile {
            get {
                return ResourceManager.GetString("V3172MessageWhile", resourceCulture);
            }
        }

        internal static string V3173Message {
            get {
                return ResourceManager.GetString("V3173Message", resourceCulture);
            }
        }

        internal static string V3173MessageVerbose {
            get {
                return ResourceManager.GetString("V3173MessageVerbose", resourceCulture);
            }
        }

        internal static string V3174Message {
            get {
                return ResourceManager.GetString("V3174Message", resourceCulture);
            }
        }

        internal static string V3174VerboseMessage {
            get {
                return ResourceManager.GetString("V3174VerboseMessage", resourceCulture);
            }
        }

        internal static string V3175Message {
            get {
                return ResourceManager.GetString("V3175Message", resourceCulture);
            }
        }

        internal static string V3176Message {
            get {
                return ResourceManager.GetString("V3176Message", resourceCulture);
            }
        }

        internal static string V3176MessageVerbose {
            get {
                return ResourceManager.GetString("V3176MessageVerbose", resourceCulture);
            }
        }

        internal static string V3177Message {
            get {
                return ResourceManager.GetString("V3177Message", resourceCulture);
            }
        }

        internal static string V3177MessageVerbose {
            get {
                return ResourceManager.GetString("V3177MessageVerbose", resourceCulture);
            }
        }

        internal static string V3178MessageInterprocMethodAndConstructorForMethod {
            get {
                return ResourceManager.GetString("V3178MessageInterprocMethodAndConstructorForMethod", resourceCulture);
            }
        }

        internal static string V3178MessageInterprocMethodAndConstructorForProperty {
            get {
                return ResourceManager.GetString("V3178MessageInterprocMethodAndConstructorForProperty", resourceCulture);
            }
        }

        internal static string V3178MessageInterprocPropertyForMethod {
            get {
                return ResourceManager.GetString("V3178MessageInterprocPropertyForMethod", resourceCulture);
            }
        }

        internal static string V3178MessageInterprocPropertyForProperty {
            get {
                return ResourceManager.GetString("V3178MessageInterprocPropertyForProperty", resourceCulture);
            }
        }

        internal static string V3178MessageMethod {
            get {
                return ResourceManager.GetString("V3178MessageMethod", resourceCulture);
            }
        }

        internal static string V3178MessageProperty {
            get {
                return ResourceManager.GetString("V3178MessageProperty", resourceCulture);
            }
        }

        internal static string V3178MessageVerboseInterprocMethodAndConstructorForMethod {
            get {
                return ResourceManager.GetString("V3178MessageVerboseInterprocMethodAndConstructorForMethod", resourceCulture);
            }
        }

        internal static string V3178MessageVerboseInterprocMethodAndConstructorForProperty {
            get {
                return ResourceManager.GetString("V3178MessageVerboseInterprocMethodAndConstructorForProperty", resourceCulture);
            }
        }

        internal static string V3178MessageVerboseInterprocPropertyForMethod {
            get {
                return ResourceManager.GetString("V3178MessageVerboseInterprocPropertyForMethod", resourceCulture);
            }
        }

        internal static string V3178MessageVerboseInterprocPropertyForProperty {
            get {
                return ResourceManager.GetString("V3178MessageVerboseInterprocPropertyForProperty", resourceCulture);
            }
        }

        internal static string V3178MessageVerboseMethod {
            get {
                return ResourceManager.GetString("V3178MessageVerboseMethod", resourceCulture);
            }
        }

        internal static string V3178MessageVerboseProperty {
            get {
                return ResourceManager.GetString("V3178MessageVerboseProperty", resourceCulture);
            }
        }

        internal static string V3179Message {
            get {
                return ResourceManager.GetString("V3179Message", resourceCulture);
            }
        }

        internal static string V3179MessageInterprocedural {
            get {
                return ResourceManager.GetString("V3179MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V3179MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V3179MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V3179MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V3179MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V3179MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V3179MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V3179MessageVerbose {
            get {
                return ResourceManager.GetString("V3179MessageVerbose", resourceCulture);
            }
        }

        internal static string V3180Message {
            get {
                return ResourceManager.GetString("V3180Message", resourceCulture);
            }
        }

        internal static string V3180MessageVerbose {
            get {
                return ResourceManager.GetString("V3180MessageVerbose", resourceCulture);
            }
        }

        internal static string V3181Message {
            get {
                return ResourceManager.GetString("V3181Message", resourceCulture);
            }
        }

        internal static string V3181MessageAssertionLeft {
            get {
                return ResourceManager.GetString("V3181MessageAssertionLeft", resourceCulture);
            }
        }

        internal static string V3181MessageAssertionRight {
            get {
                return ResourceManager.GetString("V3181MessageAssertionRight", resourceCulture);
            }
        }

        internal static string V3181MessageVerbose {
            get {
                return ResourceManager.GetString("V3181MessageVerbose", resourceCulture);
            }
        }

        internal static string V3181MessageVerboseAssertionLeft {
            get {
                return ResourceManager.GetString("V3181MessageVerboseAssertionLeft", resourceCulture);
            }
        }

        internal static string V3181MessageVerboseAssertionRight {
            get {
                return ResourceManager.GetString("V3181MessageVerboseAssertionRight", resourceCulture);
            }
        }

        internal static string V3182Message {
            get {
                return ResourceManager.GetString("V3182Message", resourceCulture);
            }
        }

        internal static string V3182MessageVerbose {
            get {
                return ResourceManager.GetString("V3182MessageVerbose", resourceCulture);
            }
        }

        internal static string V3183Message {
            get {
                return ResourceManager.GetString("V3183Message", resourceCulture);
            }
        }

        internal static string V3183MessageIf {
            get {
                return ResourceManager.GetString("V3183MessageIf", resourceCulture);
            }
        }

        internal static string V3184Message {
            get {
                return ResourceManager.GetString("V3184Message", resourceCulture);
            }
        }

        internal static string V3184MessageInterprocedural {
            get {
                return ResourceManager.GetString("V3184MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V3184MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V3184MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V3184MessageVerbose {
            get {
                return ResourceManager.GetString("V3184MessageVerbose", resourceCulture);
            }
        }

        internal static string V3185Message {
            get {
                return ResourceManager.GetString("V3185Message", resourceCulture);
            }
        }

        internal static string V3185MessageVerbose {
            get {
                return ResourceManager.GetString("V3185MessageVerbose", resourceCulture);
            }
        }

        internal static string V3186Message {
            get {
                return ResourceManager.GetString("V3186Message", resourceCulture);
            }
        }

        internal static string V3186MessageInterproc {
            get {
                return ResourceManager.GetString("V3186MessageInterproc", resourceCulture);
            }
        }

        internal static string V3186MessageInterprocProp {
            get {
                return ResourceManager.GetString("V3186MessageInterprocProp", resourceCulture);
            }
        }

        internal static string V3186MessageInterprocPropVerbose {
            get {
                return ResourceManager.GetString("V3186MessageInterprocPropVerbose", resourceCulture);
            }
        }

        internal static string V3186MessageInterprocVerbose {
            get {
                return ResourceManager.GetString("V3186MessageInterprocVerbose", resourceCulture);
            }
        }

        internal static string V3186MessageVerbose {
            get {
                return ResourceManager.GetString("V3186MessageVerbose", resourceCulture);
            }
        }

        internal static string V3187Message {
            get {
                return ResourceManager.GetString("V3187Message", resourceCulture);
            }
        }

        internal static string V3188Message {
            get {
                return ResourceManager.GetString("V3188Message", resourceCulture);
            }
        }

        internal static string V3188MessageInterprocedural {
            get {
                return ResourceManager.GetString("V3188MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V3188MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V3188MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V3188MessageVerbose {
            get {
                return ResourceManager.GetString("V3188MessageVerbose", resourceCulture);
            }
        }

        internal static string V3189Message {
            get {
                return ResourceManager.GetString("V3189Message", resourceCulture);
            }
        }

        internal static string V3189MessageVerbose {
            get {
                return ResourceManager.GetString("V3189MessageVerbose", resourceCulture);
            }
        }

        internal static string V3190Message {
            get {
                return ResourceManager.GetString("V3190Message", resourceCulture);
            }
        }

        internal static string V3190MessageVerbose {
            get {
                return ResourceManager.GetString("V3190MessageVerbose", resourceCulture);
            }
        }

        internal static string V3191MessageAny {
            get {
                return ResourceManager.GetString("V3191MessageAny", resourceCulture);
            }
        }

        internal static string V3191MessageAnyVerbose {
            get {
                return ResourceManager.GetString("V3191MessageAnyVerbose", resourceCulture);
            }
        }

        internal static string V3191MessageCommon {
            get {
                return ResourceManager.GetString("V3191MessageCommon", resourceCulture);
            }
        }

        internal static string V3191MessageCommonVerbose {
            get {
                return ResourceManager.GetString("V3191MessageCommonVerbose", resourceCulture);
            }
        }

        internal static string V3192Message {
            get {
                return ResourceManager.GetString("V3192Message", resourceCulture);
            }
        }

        internal static string V3192MessageVerbose {
            get {
                return ResourceManager.GetString("V3192MessageVerbose", resourceCulture);
            }
        }

        internal static string V3193Message {
            get {
                return ResourceManager.GetString("V3193Message", resourceCulture);
            }
        }

        internal static string V3194Message {
            get {
                return ResourceManager.GetString("V3194Message", resourceCulture);
            }
        }

        internal static string V3194MessageVerbose {
            get {
                return ResourceManager.GetString("V3194MessageVerbose", resourceCulture);
            }
        }

        internal static string V3195Message {
            get {
                return ResourceManager.GetString("V3195Message", resourceCulture);
            }
        }

        internal static string V3195MessageVerbose {
            get {
                return ResourceManager.GetString("V3195MessageVerbose", resourceCulture);
            }
        }

        internal static string V3196Message {
            get {
                return ResourceManager.GetString("V3196Message", resourceCulture);
            }
        }

        internal static string V3196MessageVerbose {
            get {
                return ResourceManager.GetString("V3196MessageVerbose", resourceCulture);
            }
        }

        internal static string V3197Message {
            get {
                return ResourceManager.GetString("V3197Message", resourceCulture);
            }
        }

        internal static string V3197MessageVerbose {
            get {
                return ResourceManager.GetString("V3197MessageVerbose", resourceCulture);
            }
        }

        internal static string V3198Message {
            get {
                return ResourceManager.GetString("V3198Message", resourceCulture);
            }
        }

        internal static string V3198MessageVerbose {
            get {
                return ResourceManager.GetString("V3198MessageVerbose", resourceCulture);
            }
        }

        internal static string V3199Message {
            get {
                return ResourceManager.GetString("V3199Message", resourceCulture);
            }
        }

        internal static string V3199MessageVerbose {
            get {
                return ResourceManager.GetString("V3199MessageVerbose", resourceCulture);
            }
        }

        internal static string V3200Message {
            get {
                return ResourceManager.GetString("V3200Message", resourceCulture);
            }
        }

        internal static string V3200MessageVerbose {
            get {
                return ResourceManager.GetString("V3200MessageVerbose", resourceCulture);
            }
        }

        internal static string V3201Message {
            get {
                return ResourceManager.GetString("V3201Message", resourceCulture);
            }
        }

        internal static string V3201MessageVerbose {
            get {
                return ResourceManager.GetString("V3201MessageVerbose", resourceCulture);
            }
        }

        internal static string V3202Message {
            get {
                return ResourceManager.GetString("V3202Message", resourceCulture);
            }
        }

        internal static string V3202MessageVerbose {
            get {
                return ResourceManager.GetString("V3202MessageVerbose", resourceCulture);
            }
        }

        internal static string V3203Message {
            get {
                return ResourceManager.GetString("V3203Message", resourceCulture);
            }
        }

        internal static string V3203MessageVerbose {
            get {
                return ResourceManager.GetString("V3203MessageVerbose", resourceCulture);
            }
        }

        internal static string V3204Message {
            get {
                return ResourceManager.GetString("V3204Message", resourceCulture);
            }
        }

        internal static string V3204MessageVerbose {
            get {
                return ResourceManager.GetString("V3204MessageVerbose", resourceCulture);
            }
        }

        internal static string V3205Message {
            get {
                return ResourceManager.GetString("V3205Message", resourceCulture);
            }
        }

        internal static string V3206Message {
            get {
                return ResourceManager.GetString("V3206Message", resourceCulture);
            }
        }

        internal static string V3206MessageVerbose {
            get {
                return ResourceManager.GetString("V3206MessageVerbose", resourceCulture);
            }
        }

        internal static string V3207Message {
            get {
                return ResourceManager.GetString("V3207Message", resourceCulture);
            }
        }

        internal static string V3207MessageVerbose {
            get {
                return ResourceManager.GetString("V3207MessageVerbose", resourceCulture);
            }
        }

        internal static string V3208Message {
            get {
                return ResourceManager.GetString("V3208Message", resourceCulture);
            }
        }

        internal static string V3209Message {
            get {
                return ResourceManager.GetString("V3209Message", resourceCulture);
            }
        }

        internal static string V3210Message {
            get {
                return ResourceManager.GetString("V3210Message", resourceCulture);
            }
        }

        internal static string V3211Message {
            get {
                return ResourceManager.GetString("V3211Message", resourceCulture);
            }
        }

        internal static string V3212Message {
            get {
                return ResourceManager.GetString("V3212Message", resourceCulture);
            }
        }

        internal static string V3213MessageArgument {
            get {
                return ResourceManager.GetString("V3213MessageArgument", resourceCulture);
            }
        }

        internal static string V3213MessageGeneric {
            get {
                return ResourceManager.GetString("V3213MessageGeneric", resourceCulture);
            }
        }

        internal static string V3214Message {
            get {
                return ResourceManager.GetString("V3214Message", resourceCulture);
            }
        }

        internal static string V3214MessageVerbose {
            get {
                return ResourceManager.GetString("V3214MessageVerbose", resourceCulture);
            }
        }

        internal static string V3215Message {
            get {
                return ResourceManager.GetString("V3215Message", resourceCulture);
            }
        }

        internal static string V3215MessageVerbose {
            get {
                return ResourceManager.GetString("V3215MessageVerbose", resourceCulture);
            }
        }

        internal static string V3216Message {
            get {
                return ResourceManager.GetString("V3216Message", resourceCulture);
            }
        }

        internal static string V3216MessageVerbose {
            get {
                return ResourceManager.GetString("V3216MessageVerbose", resourceCulture);
            }
        }

        internal static string V3217Message {
            get {
                return ResourceManager.GetString("V3217Message", resourceCulture);
            }
        }

        internal static string V3217MessageInterprocedural {
            get {
                return ResourceManager.GetString("V3217MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V3217MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V3217MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V3217MessageTaint {
            get {
                return ResourceManager.GetString("V3217MessageTaint", resourceCulture);
            }
        }

        internal static string V3217MessageTaintVerbose {
            get {
                return ResourceManager.GetString("V3217MessageTaintVerbose", resourceCulture);
            }
        }

        internal static string V3217MessageVerbose {
            get {
                return ResourceManager.GetString("V3217MessageVerbose", resourceCulture);
            }
        }

        internal static string V3218MessageLostFirstElement {
            get {
                return ResourceManager.GetString("V3218MessageLostFirstElement", resourceCulture);
            }
        }

        internal static string V3218MessageOutOfBound {
            get {
                return ResourceManager.GetString("V3218MessageOutOfBound", resourceCulture);
            }
        }

        internal static string V3218VerboseLostFirstElement {
            get {
                return ResourceManager.GetString("V3218VerboseLostFirstElement", resourceCulture);
            }
        }

        internal static string V3218VerboseOutOfBound {
            get {
                return ResourceManager.GetString("V3218VerboseOutOfBound", resourceCulture);
            }
        }

        internal static string V3219Message {
            get {
                return ResourceManager.GetString("V3219Message", resourceCulture);
            }
        }

        internal static string V3219MessageVerbose {
            get {
                return ResourceManager.GetString("V3219MessageVerbose", resourceCulture);
            }
        }

        internal static string V3220Message {
            get {
                return ResourceManager.GetString("V3220Message", resourceCulture);
            }
        }

        internal static string V3220MessageInterprocedural {
            get {
                return ResourceManager.GetString("V3220MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V3220MessageVerboseInterprocedural {
            get {
                return ResourceManager.GetString("V3220MessageVerboseInterprocedural", resourceCulture);
            }
        }

        internal static string V3221Message {
            get {
                return ResourceManager.GetString("V3221Message", resourceCulture);
            }
        }

        internal static string V3221MessageInterprocedural {
            get {
                return ResourceManager.GetString("V3221MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V3221MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V3221MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V3221MessageVerbose {
            get {
                return ResourceManager.GetString("V3221MessageVerbose", resourceCulture);
            }
        }

        internal static string V3222Message {
            get {
                return ResourceManager.GetString("V3222Message", resourceCulture);
            }
        }

        internal static string V3222MessageVerbose {
            get {
                return ResourceManager.GetString("V3222MessageVerbose", resourceCulture);
            }
        }

        internal static string V3223Message {
            get {
                return ResourceManager.GetString("V3223Message", resourceCulture);
            }
        }

        internal static string V3223MessageVerbose {
            get {
                return ResourceManager.GetString("V3223MessageVerbose", resourceCulture);
            }
        }

        internal static string V3224Message {
            get {
                return ResourceManager.GetString("V3224Message", resourceCulture);
            }
        }

        internal static string V3224MessageVerbose {
            get {
                return ResourceManager.GetString("V3224MessageVerbose", resourceCulture);
            }
        }

        internal static string V3225Message {
            get {
                return ResourceManager.GetString("V3225Message", resourceCulture);
            }
        }

        internal static string V3225MessageVerbose {
            get {
                return ResourceManager.GetString("V3225MessageVerbose", resourceCulture);
            }
        }

        internal static string V3226Message {
            get {
                return ResourceManager.GetString("V3226Message", resourceCulture);
            }
        }

        internal static string V3226MessageVerbose {
            get {
                return ResourceManager.GetString("V3226MessageVerbose", resourceCulture);
            }
        }

        internal static string V3227Message {
            get {
                return ResourceManager.GetString("V3227Message", resourceCulture);
            }
        }

        internal static string V3227MessageVerbose {
            get {
                return ResourceManager.GetString("V3227MessageVerbose", resourceCulture);
            }
        }

        internal static string V3228Message {
            get {
                return ResourceManager.GetString("V3228Message", resourceCulture);
            }
        }

        internal static string V3228MessageVerbose {
            get {
                return ResourceManager.GetString("V3228MessageVerbose", resourceCulture);
            }
        }

        internal static string V3229Message {
            get {
                return ResourceManager.GetString("V3229Message", resourceCulture);
            }
        }

        internal static string V3229MessageVerbose {
            get {
                return ResourceManager.GetString("V3229MessageVerbose", resourceCulture);
            }
        }

        internal static string V3230Message {
            get {
                return ResourceManager.GetString("V3230Message", resourceCulture);
            }
        }

        internal static string V3230MessageVerbose {
            get {
                return ResourceManager.GetString("V3230MessageVerbose", resourceCulture);
            }
        }

        internal static string V3231Message {
            get {
                return ResourceManager.GetString("V3231Message", resourceCulture);
            }
        }

        internal static string V3231MessageVerbose {
            get {
                return ResourceManager.GetString("V3231MessageVerbose", resourceCulture);
            }
        }
        
        internal static string V4001Message {
            get {
                return ResourceManager.GetString("V4001Message", resourceCulture);
            }
        }
        
        internal static string V4001MessageInterproc {
            get {
                return ResourceManager.GetString("V4001MessageInterproc", resourceCulture);
            }
        }
        
        internal static string V4001MessageInterprocVerbose {
            get {
                return ResourceManager.GetString("V4001MessageInterprocVerbose", resourceCulture);
            }
        }
        
        internal static string V4001MessageVerbose {
            get {
                return ResourceManager.GetString("V4001MessageVerbose", resourceCulture);
            }
        }
        
        internal static string V4002Message {
            get {
                return ResourceManager.GetString("V4002Message", resourceCulture);
            }
        }
        
        internal static string V4003Message {
            get {
                return ResourceManager.GetString("V4003Message", resourceCulture);
            }
        }
        
        internal static string V4003MessageInterprocedural {
            get {
                return ResourceManager.GetString("V4003MessageInterprocedural", resourceCulture);
            }
        }
        
        internal static string V4003MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V4003MessageInterproceduralVerbose", resourceCulture);
            }
        }
        
        internal static string V4003MessageVerbose {
            get {
                return ResourceManager.GetString("V4003MessageVerbose", resourceCulture);
            }
        }
        
        internal static string V4004Message {
            get {
                return ResourceManager.GetString("V4004Message", resourceCulture);
            }
        }
        
        internal static string V4004MessageInterprocVerbose {
            get {
                return ResourceManager.GetString("V4004MessageInterprocVerbose", resourceCulture);
            }
        }
        
        internal static string V4005Message {
            get {
                return ResourceManager.GetString("V4005Message", resourceCulture);
            }
        }
        
        internal static string V4005MessageInterprocVerbose {
            get {
                return ResourceManager.GetString("V4005MessageInterprocVerbose", resourceCulture);
            }
        }
        
        internal static string V4006Message {
            get {
                return ResourceManager.GetString("V4006Message", resourceCulture);
            }
        }
        
        internal static string V4006MessageVerbose {
            get {
                return ResourceManager.GetString("V4006MessageVerbose", resourceCulture);
            }
        }
        
        internal static string V4007Message {
            get {
                return ResourceManager.GetString("V4007Message", resourceCulture);
            }
        }
        
        internal static string V4007MessageInterprocedural {
            get {
                return ResourceManager.GetString("V4007MessageInterprocedural", resourceCulture);
            }
        }
        
        internal static string V4007MessageVerbose {
            get {
                return ResourceManager.GetString("V4007MessageVerbose", resourceCulture);
            }
        }
        
        internal static string V4008Message {
            get {
                return ResourceManager.GetString("V4008Message", resourceCulture);
            }
        }
        
        internal static string V4008MessageInterproc {
            get {
                return ResourceManager.GetString("V4008MessageInterproc", resourceCulture);
            }
        }

        internal static string V5601Message {
            get {
                return ResourceManager.GetString("V5601Message", resourceCulture);
            }
        }

        internal static string V5601MessageVerbose {
            get {
                return ResourceManager.GetString("V5601MessageVerbose", resourceCulture);
            }
        }

        internal static string V5608Message {
            get {
                return ResourceManager.GetString("V5608Message", resourceCulture);
            }
        }

        internal static string V5608MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5608MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5608MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5608MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5608MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5608MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5608MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5608MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5608MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5608MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5608MessageVerbose {
            get {
                return ResourceManager.GetString("V5608MessageVerbose", resourceCulture);
            }
        }

        internal static string V5609Message {
            get {
                return ResourceManager.GetString("V5609Message", resourceCulture);
            }
        }

        internal static string V5609MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5609MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5609MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5609MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5609MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5609MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5609MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5609MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5609MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5609MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5609MessageVerbose {
            get {
                return ResourceManager.GetString("V5609MessageVerbose", resourceCulture);
            }
        }

        internal static string V5610Message {
            get {
                return ResourceManager.GetString("V5610Message", resourceCulture);
            }
        }

        internal static string V5610MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5610MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5610MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5610MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5610MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5610MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5610MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5610MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5610MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5610MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5610MessageVerbose {
            get {
                return ResourceManager.GetString("V5610MessageVerbose", resourceCulture);
            }
        }

        internal static string V5611Message {
            get {
                return ResourceManager.GetString("V5611Message", resourceCulture);
            }
        }

        internal static string V5611MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5611MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5611MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5611MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5611MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5611MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5611MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5611MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5611MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5611MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5611MessageVerbose {
            get {
                return ResourceManager.GetString("V5611MessageVerbose", resourceCulture);
            }
        }

        internal static string V5612Message {
            get {
                return ResourceManager.GetString("V5612Message", resourceCulture);
            }
        }

        internal static string V5612MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5612MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5612MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5612MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5612MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5612MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5612MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5612MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5612MessageVerbose {
            get {
                return ResourceManager.GetString("V5612MessageVerbose", resourceCulture);
            }
        }

        internal static string V5613Message {
            get {
                return ResourceManager.GetString("V5613Message", resourceCulture);
            }
        }

        internal static string V5613MessageHashAlgorithm {
            get {
                return ResourceManager.GetString("V5613MessageHashAlgorithm", resourceCulture);
            }
        }

        internal static string V5616Message {
            get {
                return ResourceManager.GetString("V5616Message", resourceCulture);
            }
        }

        internal static string V5616MessageArgumentInjection {
            get {
                return ResourceManager.GetString("V5616MessageArgumentInjection", resourceCulture);
            }
        }

        internal static string V5616MessageArgumentInjectionVariableVerbose {
            get {
                return ResourceManager.GetString("V5616MessageArgumentInjectionVariableVerbose", resourceCulture);
            }
        }

        internal static string V5616MessageArgumentInjectionVerbose {
            get {
                return ResourceManager.GetString("V5616MessageArgumentInjectionVerbose", resourceCulture);
            }
        }

        internal static string V5616MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5616MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5616MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5616MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5616MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5616MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5616MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5616MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5616MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5616MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5616MessageVerbose {
            get {
                return ResourceManager.GetString("V5616MessageVerbose", resourceCulture);
            }
        }

        internal static string V5617MessageLargeValue {
            get {
                return ResourceManager.GetString("V5617MessageLargeValue", resourceCulture);
            }
        }

        internal static string V5617MessageLargeValueInterprocedural {
            get {
                return ResourceManager.GetString("V5617MessageLargeValueInterprocedural", resourceCulture);
            }
        }

        internal static string V5617MessageLargeValueInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5617MessageLargeValueInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5617MessageLargeValueInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5617MessageLargeValueInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5617MessageLargeValueInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5617MessageLargeValueInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5617MessageLargeValueVerbose {
            get {
                return ResourceManager.GetString("V5617MessageLargeValueVerbose", resourceCulture);
            }
        }

        internal static string V5617MessageNegativeValue {
            get {
                return ResourceManager.GetString("V5617MessageNegativeValue", resourceCulture);
            }
        }

        internal static string V5617MessageNegativeValueInterprocedural {
            get {
                return ResourceManager.GetString("V5617MessageNegativeValueInterprocedural", resourceCulture);
            }
        }

        internal static string V5617MessageNegativeValueInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5617MessageNegativeValueInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5617MessageNegativeValueInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5617MessageNegativeValueInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5617MessageNegativeValueInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5617MessageNegativeValueInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5617MessageNegativeValueVerbose {
            get {
                return ResourceManager.GetString("V5617MessageNegativeValueVerbose", resourceCulture);
            }
        }

        internal static string V5618Message {
            get {
                return ResourceManager.GetString("V5618Message", resourceCulture);
            }
        }

        internal static string V5618MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5618MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5618MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5618MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5618MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5618MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5618MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5618MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5618MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5618MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5618MessageVerbose {
            get {
                return ResourceManager.GetString("V5618MessageVerbose", resourceCulture);
            }
        }

        internal static string V5619Message {
            get {
                return ResourceManager.GetString("V5619Message", resourceCulture);
            }
        }

        internal static string V5619MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5619MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5619MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5619MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5619MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5619MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5619MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5619MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5619MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5619MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5619MessageVerbose {
            get {
                return ResourceManager.GetString("V5619MessageVerbose", resourceCulture);
            }
        }

        internal static string V5620Message {
            get {
                return ResourceManager.GetString("V5620Message", resourceCulture);
            }
        }

        internal static string V5620MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5620MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5620MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5620MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5620MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5620MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5620MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5620MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5620MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5620MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5620MessageVerbose {
            get {
                return ResourceManager.GetString("V5620MessageVerbose", resourceCulture);
            }
        }

        internal static string V5621Message {
            get {
                return ResourceManager.GetString("V5621Message", resourceCulture);
            }
        }

        internal static string V5621MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5621MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5621MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5621MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5621MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5621MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5621MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5621MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5621MessageInterproceduralVerboseArgPiece {
            get {
                return ResourceManager.GetString("V5621MessageInterproceduralVerboseArgPiece", resourceCulture);
            }
        }

        internal static string V5621MessageVerbose {
            get {
                return ResourceManager.GetString("V5621MessageVerbose", resourceCulture);
            }
        }

        internal static string V5622Message {
            get {
                return ResourceManager.GetString("V5622Message", resourceCulture);
            }
        }

        internal static string V5622MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5622MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5622MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5622MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5622MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5622MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5622MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5622MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5622MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5622MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5622MessageVerbose {
            get {
                return ResourceManager.GetString("V5622MessageVerbose", resourceCulture);
            }
        }

        internal static string V5623Message {
            get {
                return ResourceManager.GetString("V5623Message", resourceCulture);
            }
        }

        internal static string V5623MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5623MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5623MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5623MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5623MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5623MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5623MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5623MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5623MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5623MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5623MessageVerbose {
            get {
                return ResourceManager.GetString("V5623MessageVerbose", resourceCulture);
            }
        }

        internal static string V5624Message {
            get {
                return ResourceManager.GetString("V5624Message", resourceCulture);
            }
        }

        internal static string V5624MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5624MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5624MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5624MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5624MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5624MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5624MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5624MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5624MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5624MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5624MessageVerbose {
            get {
                return ResourceManager.GetString("V5624MessageVerbose", resourceCulture);
            }
        }

        internal static string V5625MessageAssemblyDirectUsage {
            get {
                return ResourceManager.GetString("V5625MessageAssemblyDirectUsage", resourceCulture);
            }
        }

        internal static string V5625MessageAssemblyDirectUsageSingleCVE {
            get {
                return ResourceManager.GetString("V5625MessageAssemblyDirectUsageSingleCVE", resourceCulture);
            }
        }

        internal static string V5625MessagePackageDirectUsage {
            get {
                return ResourceManager.GetString("V5625MessagePackageDirectUsage", resourceCulture);
            }
        }

        internal static string V5625MessagePackageDirectUsageSingleCVE {
            get {
                return ResourceManager.GetString("V5625MessagePackageDirectUsageSingleCVE", resourceCulture);
            }
        }

        internal static string V5625MessageTransitiveUsage {
            get {
                return ResourceManager.GetString("V5625MessageTransitiveUsage", resourceCulture);
            }
        }

        internal static string V5625MessageTransitiveUsageSingleCVE {
            get {
                return ResourceManager.GetString("V5625MessageTransitiveUsageSingleCVE", resourceCulture);
            }
        }

        internal static string V5626Message {
            get {
                return ResourceManager.GetString("V5626Message", resourceCulture);
            }
        }

        internal static string V5626MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5626MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5626MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5626MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5626MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5626MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5626MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5626MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5626MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5626MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5626MessageVerbose {
            get {
                return ResourceManager.GetString("V5626MessageVerbose", resourceCulture);
            }
        }

        internal static string V5627Message {
            get {
                return ResourceManager.GetString("V5627Message", resourceCulture);
            }
        }

        internal static string V5627MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5627MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5627MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5627MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5627MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5627MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5627MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5627MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5627MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5627MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5627MessageVerbose {
            get {
                return ResourceManager.GetString("V5627MessageVerbose", resourceCulture);
            }
        }

        internal static string V5628Message {
            get {
                return ResourceManager.GetString("V5628Message", resourceCulture);
            }
        }

        internal static string V5628MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5628MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5628MessageInterproceduralProperty {
            get {
                return ResourceManager.GetString("V5628MessageInterproceduralProperty", resourceCulture);
            }
        }

        internal static string V5628MessageInterproceduralPropertyVerbose {
            get {
                return ResourceManager.GetString("V5628MessageInterproceduralPropertyVerbose", resourceCulture);
            }
        }

        internal static string V5628MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5628MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5628MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5628MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5628MessageVerbose {
            get {
                return ResourceManager.GetString("V5628MessageVerbose", resourceCulture);
            }
        }

        internal static string V5629Message {
            get {
                return ResourceManager.GetString("V5629Message", resourceCulture);
            }
        }

        internal static string V5629MessageVerbose {
            get {
                return ResourceManager.GetString("V5629MessageVerbose", resourceCulture);
            }
        }

        internal static string V5630Message {
            get {
                return ResourceManager.GetString("V5630Message", resourceCulture);
            }
        }

        internal static string V5630MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5630MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5630MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5630MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5630MessageProperty {
            get {
                return ResourceManager.GetString("V5630MessageProperty", resourceCulture);
            }
        }

        internal static string V5630MessagePropertyVerbose {
            get {
                return ResourceManager.GetString("V5630MessagePropertyVerbose", resourceCulture);
            }
        }

        internal static string V5630MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5630MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5630MessageVerbose {
            get {
                return ResourceManager.GetString("V5630MessageVerbose", resourceCulture);
            }
        }

        internal static string V5631Message {
            get {
                return ResourceManager.GetString("V5631Message", resourceCulture);
            }
        }

        internal static string V5631MessageInterprocedural {
            get {
                return ResourceManager.GetString("V5631MessageInterprocedural", resourceCulture);
            }
        }

        internal static string V5631MessageInterproceduralVerbose {
            get {
                return ResourceManager.GetString("V5631MessageInterproceduralVerbose", resourceCulture);
            }
        }

        internal static string V5631MessageProperty {
            get {
                return ResourceManager.GetString("V5631MessageProperty", resourceCulture);
            }
        }

        internal static string V5631MessagePropertyVerbose {
            get {
                return ResourceManager.GetString("V5631MessagePropertyVerbose", resourceCulture);
            }
        }

        internal static string V5631MessageVariableVerbose {
            get {
                return ResourceManager.GetString("V5631MessageVariableVerbose", resourceCulture);
            }
        }

        internal static string V5631MessageVerbose {
            get {
                return ResourceManager.GetString("V5631MessageVerbose", resourceCulture);
            }
        }
        
        internal static string VersionFieldIsMissingUserAnnotations {
            get {
                return ResourceManager.GetString("VersionFieldIsMissingUserAnnotations", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsg {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsg", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterproc {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterproc", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterprocOnlyTaint {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterprocOnlyTaint", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterprocOnlyTaintProp {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterprocOnlyTaintProp", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterprocOnlyTaintPropVerb {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterprocOnlyTaintPropVerb", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterprocOnlyTaintPropVerbVar {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterprocOnlyTaintPropVerbVar", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterprocOnlyTaintVerb {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterprocOnlyTaintVerb", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterprocProp {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterprocProp", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterprocPropVerb {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterprocPropVerb", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterprocPropVerbTaint {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterprocPropVerbTaint", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterprocPropVerbTaintVar {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterprocPropVerbTaintVar", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterprocSeparateArgs {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterprocSeparateArgs", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterprocSeparateArgsVerb {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterprocSeparateArgsVerb", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterprocVerb {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterprocVerb", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterprocVerbTaint {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterprocVerbTaint", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgInterprocVerbTaintVar {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgInterprocVerbTaintVar", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgVerbose {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgVerbose", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgVerboseSeparateTaintExpr {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgVerboseSeparateTaintExpr", resourceCulture);
            }
        }
        
        internal static string VulnerableXMLParsersMsgVerboseSeparateTaintVar {
            get {
                return ResourceManager.GetString("VulnerableXMLParsersMsgVerboseSeparateTaintVar", resourceCulture);
            }
        }
        
        internal static string WarningFileFromDepCacheNotFound {
            get {
                return ResourceManager.GetString("WarningFileFromDepCacheNotFound", resourceCulture);
            }
        }
        
        internal static string WarningMessageCacheWithoutRootPath {
            get {
                return ResourceManager.GetString("WarningMessageCacheWithoutRootPath", resourceCulture);
            }
        }
        
        internal static string WarningMessageCouldNotGetModifiedFiles {
            get {
                return ResourceManager.GetString("WarningMessageCouldNotGetModifiedFiles", resourceCulture);
            }
        }
        
        internal static string WarningMessageCouldNotMakeHash {
            get {
                return ResourceManager.GetString("WarningMessageCouldNotMakeHash", resourceCulture);
            }
        }
        
        internal static string WarningMessageProjectsToFilterAreMissed {
            get {
                return ResourceManager.GetString("WarningMessageProjectsToFilterAreMissed", resourceCulture);
            }
        }
        
        internal static string WarningMessageSourceFilesCacheGenerationRequiered {
            get {
                return ResourceManager.GetString("WarningMessageSourceFilesCacheGenerationRequiered", resourceCulture);
            }
        }
        
        internal static string WellKnownMSBuildPropertiesMissed {
            get {
                return ResourceManager.GetString("WellKnownMSBuildPropertiesMissed", resourceCulture);
            }
        }
    }
}
