namespace ERepository.ERepositoryServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="FileSignatureStateDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    internal enum FileSignatureStateDto : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotSigned = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SignedWithoutTimestamp = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SignedWithTimestamp = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unrecognized = 3,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.FlagsAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="FileSignatureStateIncludeDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    internal enum FileSignatureStateIncludeDto : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unknown = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        NotSigned = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SignedWithoutTimestamp = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        SignedWithTimestamp = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Unrecognized = 16,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://cz.valvivex.com/eRepository/contract", ConfigurationName="ERepositoryServiceReference.IERepositoryWebService")]
    internal interface IERepositoryWebService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/GetContractVersion", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/GetContractVersionRespo" +
            "nse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/GetContractVersionExceptionD" +
            "etailExFault", Name="ExceptionDetailEx")]
        ERepository.ERepositoryServiceReference.ContractVersionDto GetContractVersion(ERepository.ERepositoryServiceReference.CallContextDto context);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/Test", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/TestResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/TestExceptionDetailExFau" +
            "lt", Name="ExceptionDetailEx")]
        string Test(ERepository.ERepositoryServiceReference.CallContextDto context, string text);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/LoadFileMetadata", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/LoadFileMetadataRespo" +
            "nse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/LoadFileMetadataExceptio" +
            "nDetailExFault", Name="ExceptionDetailEx")]
        ERepository.ERepositoryServiceReference.FileMetadataDto LoadFileMetadata(ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.FileIdentifierDto file, int thumbnailSize);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/UpdateFileMetadata", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/UpdateFileMetadataRespo" +
            "nse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/UpdateFileMetadataExceptio" +
            "nDetailExFault", Name="ExceptionDetailEx")]
        void UpdateFileMetadata(ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.FileIdentifierDto file, ERepository.ERepositoryServiceReference.FileUpdateMetadataDto metadata);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/DeleteFile", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/DeleteFileResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/DeleteFileExceptionDe" +
            "tailExFault", Name="ExceptionDetailEx")]
        bool DeleteFile(ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.FileIdentifierDto file);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/PrepareMetadataForAdd", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/PrepareMetadataForAddResp" +
            "onse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/PrepareMetadataForAddException" +
            "DetailExFault", Name="ExceptionDetailEx")]
        string PrepareMetadataForAdd(ERepository.ERepositoryServiceReference.CallContextDto context, string repository, ERepository.ERepositoryServiceReference.FileNewMetadataDto metadata);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/PrepareMetadataForUpdate", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/PrepareMetadataForUpdateRespon" +
            "se")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/PrepareMetadataForUpdateExcep" +
            "tionDetailExFault", Name="ExceptionDetailEx")]
        string PrepareMetadataForUpdate(ERepository.ERepositoryServiceReference.CallContextDto context, string repository, ERepository.ERepositoryServiceReference.FileUpdateMetadataDto metadata);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/PrepareMetadataForRestore", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/PrepareMetadataForRestoreRes" +
            "ponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/PrepareMetadataForRestoreEx" +
            "ceptionDetailExFault", Name="ExceptionDetailEx")]
        string PrepareMetadataForRestore(ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.FileMetadataDto metadata);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/RestoreFileNoContent", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/RestoreFileNoContentRespo" +
            "nse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/RestoreFileNoContentExceptio" +
            "nDetailExFault", Name="ExceptionDetailEx")]
        ERepository.ERepositoryServiceReference.FileIdentifierDto RestoreFileNoContent(ERepository.ERepositoryServiceReference.CallContextDto context, string metadataID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/ListFileMetadata", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/ListFileMetadataRespon" +
            "se")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/ListFileMetadataExceptionD" +
            "etailExFault", Name="ExceptionDetailEx")]
        ERepository.ERepositoryServiceReference.FileMetadataDto[] ListFileMetadata(ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.MetadataFilterDto filter, int thumbnailSize);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/ListFileMetadataPaged", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/ListFileMetadataPagedRespons" +
            "e")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/ListFileMetadataPagedExcept" +
            "ionDetailExFault", Name="ExceptionDetailEx")]
        ERepository.ERepositoryServiceReference.FileMetadataDto[] ListFileMetadataPaged(out int totalLength, ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.MetadataFilterDto filter, ERepository.ERepositoryServiceReference.SortDescriptorDto[] sort, int offset, int length, int thumbnailSize);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/ListFileMetadataByIds", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/ListFileMetadataByIdsRespo" +
            "nse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/ListFileMetadataByIdsExcep" +
            "tionDetailExFault", Name="ExceptionDetailEx")]
        ERepository.ERepositoryServiceReference.FileMetadataDto[] ListFileMetadataByIds(ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.FileIdentifierDto[] identifiers, int thumbnailSize);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/GetLogRecords", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/GetLogRecordsResp" +
            "onse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebService/GetLogRecordsExceptionD" +
            "etailExFault", Name="ExceptionDetailEx")]
        ERepository.ERepositoryServiceReference.LogRecordDto[] GetLogRecords(ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.LogFilterDto filter);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="OperationTypeDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    internal enum OperationTypeDto : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Create = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Read = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Update = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Delete = 3,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SortDirectionDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    internal enum SortDirectionDto : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Ascending = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Descending = 1,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ThumbnailFormatDto", Namespace="http://cz.valvivex.com/eRepository/contract")]
    internal enum ThumbnailFormatDto : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        JPEG = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        PNG = 1,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://cz.valvivex.com/eRepository/contract", ConfigurationName="ERepositoryServiceReference.IERepositoryWebServiceRest")]
    internal interface IERepositoryWebServiceRest {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebServiceRest/LoadFileContent", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebServiceRest/LoadFileCont" +
            "entResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebServiceRest/LoadFileContentExc" +
            "eptionDetailExFault", Name="ExceptionDetailEx")]
        System.IO.Stream LoadFileContent(string repository, string fileID, string clientMachine);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebServiceRest/UpdateFileContent", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebServiceRest/UpdateFileCon" +
            "tentResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebServiceRest/UpdateFileContent" +
            "ExceptionDetailExFault", Name="ExceptionDetailEx")]
        void UpdateFileContent(System.IO.Stream content);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebServiceRest/AddFileContent", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebServiceRest/AddFileContentR" +
            "esponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebServiceRest/AddFileContentExce" +
            "ptionDetailExFault", Name="ExceptionDetailEx")]
        ERepository.ERepositoryServiceReference.FileIdentifierDto AddFileContent(System.IO.Stream content);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebServiceRest/PreAuthenticate", ReplyAction="http://cz.valvivex.com/eRepository/contract/IERepositoryWebServiceRest/PreAuthentica" +
            "teResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(ERepository.ERepositoryServiceReference.ExceptionDetailEx), Action="http://cz.valvivex.com/eRepository/contract/IERepositoryWebServiceRest/PreAuthenticateE" +
            "xceptionDetailExFault", Name="ExceptionDetailEx")]
        void PreAuthenticate();
    }
}
