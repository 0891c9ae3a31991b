namespace ERepository.ERepositoryServiceReference {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal class ERepositoryWebServiceClient : System.ServiceModel.ClientBase<ERepository.ERepositoryServiceReference.IERepositoryWebService>, ERepository.ERepositoryServiceReference.IERepositoryWebService {
        
        public ERepositoryWebServiceClient() {
        }
        
        public ERepositoryWebServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ERepositoryWebServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ERepositoryWebServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ERepositoryWebServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public ERepository.ERepositoryServiceReference.ContractVersionDto GetContractVersion(ERepository.ERepositoryServiceReference.CallContextDto context) {
            return base.Channel.GetContractVersion(context);
        }
        
        public string Test(ERepository.ERepositoryServiceReference.CallContextDto context, string text) {
            return base.Channel.Test(context, text);
        }
        
        public ERepository.ERepositoryServiceReference.FileMetadataDto LoadFileMetadata(ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.FileIdentifierDto file, int thumbnailSize) {
            return base.Channel.LoadFileMetadata(context, file, thumbnailSize);
        }
        
        public void UpdateFileMetadata(ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.FileIdentifierDto file, ERepository.ERepositoryServiceReference.FileUpdateMetadataDto metadata) {
            base.Channel.UpdateFileMetadata(context, file, metadata);
        }
        
        public bool DeleteFile(ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.FileIdentifierDto file) {
            return base.Channel.DeleteFile(context, file);
        }
        
        public string PrepareMetadataForAdd(ERepository.ERepositoryServiceReference.CallContextDto context, string repository, ERepository.ERepositoryServiceReference.FileNewMetadataDto metadata) {
            return base.Channel.PrepareMetadataForAdd(context, repository, metadata);
        }
        
        public string PrepareMetadataForUpdate(ERepository.ERepositoryServiceReference.CallContextDto context, string repository, ERepository.ERepositoryServiceReference.FileUpdateMetadataDto metadata) {
            return base.Channel.PrepareMetadataForUpdate(context, repository, metadata);
        }
        
        public string PrepareMetadataForRestore(ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.FileMetadataDto metadata) {
            return base.Channel.PrepareMetadataForRestore(context, metadata);
        }
        
        public ERepository.ERepositoryServiceReference.FileIdentifierDto RestoreFileNoContent(ERepository.ERepositoryServiceReference.CallContextDto context, string metadataID) {
            return base.Channel.RestoreFileNoContent(context, metadataID);
        }
        
        public ERepository.ERepositoryServiceReference.FileMetadataDto[] ListFileMetadata(ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.MetadataFilterDto filter, int thumbnailSize) {
            return base.Channel.ListFileMetadata(context, filter, thumbnailSize);
        }
        
        public ERepository.ERepositoryServiceReference.FileMetadataDto[] ListFileMetadataPaged(out int totalLength, ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.MetadataFilterDto filter, ERepository.ERepositoryServiceReference.SortDescriptorDto[] sort, int offset, int length, int thumbnailSize) {
            return base.Channel.ListFileMetadataPaged(out totalLength, context, filter, sort, offset, length, thumbnailSize);
        }
        
        public ERepository.ERepositoryServiceReference.FileMetadataDto[] ListFileMetadataByIds(ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.FileIdentifierDto[] identifiers, int thumbnailSize) {
            return base.Channel.ListFileMetadataByIds(context, identifiers, thumbnailSize);
        }
        
        public ERepository.ERepositoryServiceReference.LogRecordDto[] GetLogRecords(ERepository.ERepositoryServiceReference.CallContextDto context, ERepository.ERepositoryServiceReference.LogFilterDto filter) {
            return base.Channel.GetLogRecords(context, filter);
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    internal class ERepositoryWebServiceRestClient : System.ServiceModel.ClientBase<ERepository.ERepositoryServiceReference.IERepositoryWebServiceRest>, ERepository.ERepositoryServiceReference.IERepositoryWebServiceRest {
        
        public ERepositoryWebServiceRestClient() {
        }
        
        public ERepositoryWebServiceRestClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ERepositoryWebServiceRestClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ERepositoryWebServiceRestClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ERepositoryWebServiceRestClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public System.IO.Stream LoadFileContent(string repository, string fileID, string clientMachine) {
            return base.Channel.LoadFileContent(repository, fileID, clientMachine);
        }
        
        public void UpdateFileContent(System.IO.Stream content) {
            base.Channel.UpdateFileContent(content);
        }
        
        public ERepository.ERepositoryServiceReference.FileIdentifierDto AddFileContent(System.IO.Stream content) {
            return base.Channel.AddFileContent(content);
        }
        
        public void PreAuthenticate() {
            base.Channel.PreAuthenticate();
        }
    }
}
