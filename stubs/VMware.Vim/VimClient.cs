// Stand-in for VMware's vSphere SDK for .NET and the vCenter server behind it, written for this project.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace VMware.Vim
{
    public abstract class VimClient
    {
        private VCenterServer _server;

        public bool IgnoreServerCertificateErrors { get; set; }
        public string ServiceUrl { get; private set; }
        public ServiceContent ServiceContent => _server?.ServiceContent;

        internal VCenterServer Server => _server ?? throw new InvalidOperationException("The session is not authenticated.");

        public void Login(string serviceUrl, string username, string password)
        {
            _server = VCenterServer.Login(new Uri(serviceUrl).Host, username, password);
            ServiceUrl = serviceUrl;
        }

        public void Disconnect()
        {
            _server = null;
        }

        /// <summary>
        /// The properties argument is ignored and every property is filled, whereas the SDK fills
        /// only the listed ones when a list is given.
        /// </summary>
        public IList<ViewBase> FindEntityViews(Type viewType, ManagedObjectReference beginEntity, NameValueCollection filter, string[] properties)
        {
            return Server.FindEntityViews(this, viewType, beginEntity, filter);
        }

        public ViewBase FindEntityView(Type viewType, ManagedObjectReference beginEntity, NameValueCollection filter, string[] properties)
        {
            return FindEntityViews(viewType, beginEntity, filter, properties).FirstOrDefault();
        }

        public ViewBase GetView(ManagedObjectReference moRef, string[] properties)
        {
            return Server.GetView(this, moRef);
        }
    }
}
