using Elravo.Comm.Message;
using Elravo.Comm.Message.Headers;
using Elravo.Comm.Processors;

namespace Elravo.Comm.Rpc
{
    /// <summary>
    /// The server side of one RPC. DoWork fills the payload and the envelope, or returns the reply message itself.
    /// </summary>
    public abstract class RpcImplementation
    {
        private readonly RpcImplementation mParent;

        protected RequestContext mContext;
        protected RpcMessage mEnvelope;
        protected RpcMessage mPayload;

        public RequestContext Context
        {
            get { return mContext; }
        }

        public ProcessorBase Processor
        {
            get { return mContext.Processor as ProcessorBase; }
        }

        public bool AllowCompression { get; set; }

        protected RpcImplementation(RequestContext aContext)
        {
            mContext = aContext;
            mEnvelope = mPayload = new RpcMessage();
            AllowCompression = true;
        }

        /// <summary>
        /// An implementation run on behalf of another one, in the same request.
        /// </summary>
        protected RpcImplementation(RpcImplementation aOther)
            : this(aOther.Context)
        {
            mParent = aOther;
        }

        protected abstract MessageBase DoWork();

        /// <summary>
        /// Runs DoWork and adds its payload, error tags and status to the reply of the implementation this one was
        /// built from; an AbortProcessingException goes on to that implementation.
        /// </summary>
        public void IncludePayload()
        {
            try
            {
                DoWork();
            }
            finally
            {
                mParent.mPayload.ContentFrags.AddRange(mPayload.ContentFrags);
                foreach (var lTag in mEnvelope.ErrorTags)
                {
                    mParent.mEnvelope.ErrorTags[lTag.Key] = lTag.Value;
                }
                if (mEnvelope.StatusCode != RpcStatusCodes.NoError)
                {
                    mParent.mEnvelope.StatusCode = mEnvelope.StatusCode;
                }
            }
        }

        /// <summary>
        /// Runs the request: the message DoWork returns, else the envelope with the payload;
        /// an AbortProcessingException sets the status and keeps the error tags set before it.
        /// </summary>
        public MessageBase Run()
        {
            mEnvelope.StatusCode = RpcStatusCodes.NoError;
            try
            {
                MessageBase lAnswer = DoWork();
                if (lAnswer != null)
                {
                    return lAnswer;
                }
            }
            catch (AbortProcessingException e)
            {
                mEnvelope.StatusCode = e.StatusCode;
            }
            return mEnvelope;
        }
    }
}
