/*
 * Answers a blob request with a state and, when the state is Delivered, the blob data. The blob is
 * looked up by guid in the Blobs table. A missing blob gives NotFound and refused access gives
 * AccessDenied, both with type id -1 and no data. Otherwise the type id is set. If the client's
 * fingerprint matches the stored one, ignoring case, only FingerPrintMatch is returned and the
 * data is not sent again; otherwise the data is delivered.
 */
using System;
using Elravo.Comm.Message;
using Elravo.Comm.Message.Headers;
using Elravo.Server.Server.Content;
using Elravo.Server.Server;
using Elravo.Server.Shared.Rows;
using Elravo.Server.Shared.Messages;

namespace Elravo.Server.Server.RpcImplementations
{
    public class RequestBlobImpl : Elravo.Comm.Rpc.RpcImplementation
    {
        public RequestBlobImpl(Elravo.Comm.Rpc.RequestContext aContext) : base(aContext) { }

        protected override MessageBase DoWork()
        {
            RequestBlobMessage lMessage = mContext.Message as RequestBlobMessage;
            ServerAwsProcessor lProcessor = Context.Processor as ServerAwsProcessor;
            Blob lBlob = lProcessor.Database.FindRowByPrimaryKey<Blob>("Blobs", lMessage.Guid);
            BlobDataMessage lAnswer = new BlobDataMessage(lProcessor);
            lAnswer.BlobTypeId = -1;
            lAnswer.BlobData = null;

            if (lBlob == null)
            {
                lAnswer.State = BlobState.NotFound;
                return lAnswer;
            }
            
            if(lProcessor.AllowBlobAccess(Context, lBlob) == false)
            {
                lAnswer.State = BlobState.AccessDenied;
                return lAnswer;
            }

            lAnswer.BlobTypeId = (int)lBlob.BlobType;

            if (lMessage.FingerPrint != null && lMessage.FingerPrint.Equals(lBlob.FingerPrint, StringComparison.InvariantCultureIgnoreCase) == true)
            {
                lAnswer.State = BlobState.FingerPrintMatch;
                return lAnswer;
            }

            lAnswer.BlobData = lBlob.BlobData;
            lAnswer.State = BlobState.Delivered;
            return lAnswer;
        }       
    }
}
