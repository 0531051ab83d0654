namespace Cylerio.Support.api {
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    using System.ComponentModel;
    using System.Web.Services;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="CheckActivationSoap", Namespace="http://vendor.example/public/")]
    public class CheckActivation : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback IsOrderValidOperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        public CheckActivation() {
            this.Url = global::Cylerio.Support.Properties.Settings.Default.Support_api_CheckActivation;
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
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
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event IsOrderValidCompletedEventHandler IsOrderValidCompleted;

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://vendor.example/public/IsOrderValid", RequestNamespace="http://vendor.example/public/", ResponseNamespace="http://vendor.example/public/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool IsOrderValid(long oid) {
            object[] results = this.Invoke("IsOrderValid", new object[] {
                        oid});
            return ((bool)(results[0]));
        }

        public System.IAsyncResult BeginIsOrderValid(long oid, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("IsOrderValid", new object[] {
                        oid}, callback, asyncState);
        }
        
        public bool EndIsOrderValid(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        public void IsOrderValidAsync(long oid) {
            this.IsOrderValidAsync(oid, null);
        }
        
        public void IsOrderValidAsync(long oid, object userState) {
            if ((this.IsOrderValidOperationCompleted == null)) {
                this.IsOrderValidOperationCompleted = new System.Threading.SendOrPostCallback(this.OnIsOrderValidOperationCompleted);
            }
            this.InvokeAsync("IsOrderValid", new object[] {
                        oid}, this.IsOrderValidOperationCompleted, userState);
        }
        
        private void OnIsOrderValidOperationCompleted(object arg) {
            if ((this.IsOrderValidCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.IsOrderValidCompleted(this, new IsOrderValidCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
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
}
