namespace LorroLio.OBD.DataTypes
{
    /// <summary>
    /// Adapter commands; the string form ends in a carriage return, which makes the adapter run it.
    /// </summary>
    public class ATCommand
    {
        public static readonly ATCommand ResetDevice = new ATCommand("ATZ");
        public static readonly ATCommand SetProtocolAuto = new ATCommand("ATSP0");

        public string Command { get; }

        private ATCommand(string command)
        {
            Command = command;
        }

        public static explicit operator string(ATCommand command) => command.Command + "\r";
    }
}
