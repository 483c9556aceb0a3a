/*
 * Carries Command objects between this service and the app over two local named pipes, framed as
 * protobuf messages with a Base128 length prefix. RunAppListener reads from the "drarara_app" pipe
 * as a client. SendCommand writes to the "drarara_service" pipe as the server. Both pipes are
 * static fields shared by every caller.
 */
using System.IO.Pipes;
using DraraRa.Service.Model.Commands;
using ProtoBuf;

namespace DraraRa.Service.Communication
{
    public static class NamedPipes
    {
        public static void RunAppListener()
        {
            // Connect with no timeout blocks until a server named "drarara_app" exists on this
            // machine.
            incomingCommands.Connect();
            // Commands are length-prefixed, one read each; the loop ends when the app disconnects.
            Command cmd;
            while ((cmd = Serializer.DeserializeWithLengthPrefix<Command>(incomingCommands, PrefixStyle.Base128)) != null)
            {
            }
        }

        public static void SendCommand(Command cmd)
        {
            // Blocks on the first send until a client attaches; later sends skip the wait while
            // that client stays connected.
            if (!myPipe.IsConnected)
                myPipe.WaitForConnection();
            
            Serializer.SerializeWithLengthPrefix(myPipe, cmd, PrefixStyle.Base128);
        }
        
        /// <summary>
        /// Created with the default of one server instance, so only one client can attach at a
        /// time.
        /// </summary>
        private static NamedPipeServerStream myPipe = new NamedPipeServerStream("drarara_service", PipeDirection.InOut);
        private static NamedPipeClientStream incomingCommands = new NamedPipeClientStream("drarara_app");

    }  
}
