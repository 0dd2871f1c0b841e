namespace Torritix.Obviria.ServiceShell.Core.Channels.ValidatedNamedPipe {
    using System;
    using System.Security.Cryptography;
    using System.ServiceModel.Channels;
    using System.Text;

    /// <summary>
    /// What the channel factory and the channel listener share: the buffer manager, the message
    /// encoder and the pipe name of an endpoint.
    /// </summary>
    internal sealed class ValidatedNamedPipeChannelManager {
        public BufferManager BufferManager { get; }

        public MessageEncoderFactory MessageEncoderFactory { get; }

        public ValidatedNamedPipeChannelManager(ValidatedNamedPipeTransportBindingElement bindingElement, BindingContext bindingContext) {
            BufferManager = BufferManager.CreateBufferManager(bindingElement.MaxBufferPoolSize, (int)Math.Min(bindingElement.MaxReceivedMessageSize, int.MaxValue));
            // Mono does not put the encoder into the binding parameters; the binding holds it too.
            var encodingBindingElement = bindingContext.BindingParameters.Find<MessageEncodingBindingElement>()
                ?? bindingContext.Binding.Elements.Find<MessageEncodingBindingElement>();
            MessageEncoderFactory = encodingBindingElement.CreateMessageEncoderFactory();
        }

        public string GeneratePipeName(Uri uri) {
            return ComputeEndpointPipeName(uri.AbsolutePath);
        }

        /// <summary>
        /// The pipe name of an endpoint path, the same for the same path whatever its case, for
        /// example "/ModuleContainer".
        /// </summary>
        public static string ComputeEndpointPipeName(string path) {
            using (var sha256 = SHA256.Create()) {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(path.ToUpperInvariant()));
                return "Torritix.ServiceShell.vnp." + BitConverter.ToString(hash, 0, 16).Replace("-", "");
            }
        }
    }
}
