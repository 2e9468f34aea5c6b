// Stand-in for the client framework's compact message encoding, which cannot be had here.
// It hands the encoding to its inner element: Mono's net.tcp framing accepts only its own
// binary encoder, so a wrapping encoder would not work there.
using System.ServiceModel.Channels;

namespace UFSoft.U8.Framework.WCFClientConfiguration
{
    public class CompactMessageEncodingBindingElement : MessageEncodingBindingElement
    {
        public MessageEncodingBindingElement InnerBindingElement { get; set; }

        public override MessageVersion MessageVersion
        {
            get { return InnerBindingElement.MessageVersion; }
            set { InnerBindingElement.MessageVersion = value; }
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return InnerBindingElement.CreateMessageEncoderFactory();
        }

        public override BindingElement Clone()
        {
            return new CompactMessageEncodingBindingElement { InnerBindingElement = (MessageEncodingBindingElement)InnerBindingElement.Clone() };
        }

        public override T GetProperty<T>(BindingContext context)
        {
            return InnerBindingElement.GetProperty<T>(context);
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelFactory<TChannel>();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelListener<TChannel>();
        }
    }
}
