namespace Solvavio._SolvavioNotificationService {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.1433")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SolvavioNotificationServiceSoap", Namespace="http://services.example")]
    public partial class SolvavioNotificationService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback SolvavioStatusNotificationOperationCompleted;
        
        private System.Threading.SendOrPostCallback SolvavioErrorNotificationOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        /// <remarks/>
        public SolvavioNotificationService() {
            this.Url = global::Solvavio.Properties.Settings.Default.Solvavio__SolvavioNotificationService_SolvavioNotificationService;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        /// <remarks/>
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        /// <remarks/>
        public event SolvavioStatusNotificationCompletedEventHandler SolvavioStatusNotificationCompleted;
        
        /// <remarks/>
        public event SolvavioErrorNotificationCompletedEventHandler SolvavioErrorNotificationCompleted;
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.example/SolvavioStatusNotification", RequestNamespace="http://services.example", ResponseNamespace="http://services.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] SolvavioStatusNotification([System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] in_array) {
            object[] results = this.Invoke("SolvavioStatusNotification", new object[] {
                        in_array});
            return ((byte[])(results[0]));
        }
        
        /// <remarks/>
        public void SolvavioStatusNotificationAsync(byte[] in_array) {
            this.SolvavioStatusNotificationAsync(in_array, null);
        }
        
        /// <remarks/>
        public void SolvavioStatusNotificationAsync(byte[] in_array, object userState) {
            if ((this.SolvavioStatusNotificationOperationCompleted == null)) {
                this.SolvavioStatusNotificationOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSolvavioStatusNotificationOperationCompleted);
            }
            this.InvokeAsync("SolvavioStatusNotification", new object[] {
                        in_array}, this.SolvavioStatusNotificationOperationCompleted, userState);
        }
        
        private void OnSolvavioStatusNotificationOperationCompleted(object arg) {
            if ((this.SolvavioStatusNotificationCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SolvavioStatusNotificationCompleted(this, new SolvavioStatusNotificationCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://services.example/SolvavioErrorNotification", RequestNamespace="http://services.example", ResponseNamespace="http://services.example", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] SolvavioErrorNotification([System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] in_array) {
            object[] results = this.Invoke("SolvavioErrorNotification", new object[] {
                        in_array});
            return ((byte[])(results[0]));
        }
        
        /// <remarks/>
        public void SolvavioErrorNotificationAsync(byte[] in_array) {
            this.SolvavioErrorNotificationAsync(in_array, null);
        }
        
        /// <remarks/>
        public void SolvavioErrorNotificationAsync(byte[] in_array, object userState) {
            if ((this.SolvavioErrorNotificationOperationCompleted == null)) {
                this.SolvavioErrorNotificationOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSolvavioErrorNotificationOperationCompleted);
            }
            this.InvokeAsync("SolvavioErrorNotification", new object[] {
                        in_array}, this.SolvavioErrorNotificationOperationCompleted, userState);
        }
        
        private void OnSolvavioErrorNotificationOperationCompleted(object arg) {
            if ((this.SolvavioErrorNotificationCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.SolvavioErrorNotificationCompleted(this, new SolvavioErrorNotificationCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.1433")]
    public delegate void SolvavioStatusNotificationCompletedEventHandler(object sender, SolvavioStatusNotificationCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.1433")]
    public delegate void SolvavioErrorNotificationCompletedEventHandler(object sender, SolvavioErrorNotificationCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.1433")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class SolvavioStatusNotificationCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal SolvavioStatusNotificationCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public byte[] Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((byte[])(this.results[0]));
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.1433")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class SolvavioErrorNotificationCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal SolvavioErrorNotificationCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        /// <remarks/>
        public byte[] Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((byte[])(this.results[0]));
            }
        }
    }
}
