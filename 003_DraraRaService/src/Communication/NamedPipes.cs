using System.IO.Pipes;
using DraraRa.Service.Model.Commands;
using ProtoBuf;

namespace DraraRa.Service.Communication
{
    /// <summary>
    /// Static pipe pair for exchanging protobuf commands with the desktop app; both pipe objects
    /// are created once when the class is first used.
    /// </summary>
    public static class NamedPipes
    {
        public static void RunAppListener()
        {
            incomingCommands.Connect();
            while (true)
            {
                var cmd = Serializer.Deserialize<Command>(incomingCommands);
            }
        }

        /// <summary>
        /// Blocks until a client connects if none is attached yet.
        /// </summary>
        public static void SendCommand(Command cmd)
        {
            if (!myPipe.IsConnected)
                myPipe.WaitForConnection();
            
            Serializer.Serialize(myPipe, new Command());
        }
        
        private static NamedPipeServerStream myPipe = new NamedPipeServerStream("drarara_service", PipeDirection.InOut);
        private static NamedPipeClientStream incomingCommands = new NamedPipeClientStream("drarara_app");

    }  
}
