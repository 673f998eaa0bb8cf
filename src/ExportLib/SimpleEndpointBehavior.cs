/*
 * Lets a WCF client call send a message built beforehand and keep the reply as a file. Once the
 * behavior is on the endpoint, opening the client registers it as a message inspector, which swaps
 * the outgoing request and saves the incoming reply.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace ExportLib
{
    /// <summary>Sends the prepared message in place of the typed request and saves the raw reply to fileOut.</summary>
    public class SimpleEndpointBehavior : IEndpointBehavior, IClientMessageInspector
    {
        private Message prepared;
        private string fileOut;

        public SimpleEndpointBehavior(Message prepared, string fileOut)
        {
            this.prepared = prepared;
            this.fileOut = fileOut;
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.ClientMessageInspectors.Add(this);
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            // The typed request is discarded. Because a WCF Message can be written only once, each
            // instance serves a single call.
            request = prepared;
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            // Buffering consumes the reply, so after one copy is saved a fresh copy is handed back
            // to WCF. int.MaxValue sets no practical size limit.
            MessageBuffer buffer = reply.CreateBufferedCopy(int.MaxValue);
            using (XmlWriter w = XmlWriter.Create(fileOut))
            {
                buffer.CreateMessage().WriteMessage(w);
            }
            reply = buffer.CreateMessage();
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }

        public void Validate(ServiceEndpoint endpoint) { }
    }
}
