/*
 * A Command has no fields; it is what the named pipes serialize and read back.
 */
namespace DraraRa.Service.Model.Commands
{
    public class Command
    {
        public Command()
        {
            
        }
    }
}
