namespace TWebApi
{
    /// <summary>
    /// This is a plain data holder. Code and Name stay null until they are assigned.
    /// </summary>
    public class IdCodeName
    {
        private uint id;

        private string code;

        private string name;

        public uint Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        public string Code
        {
            get
            {
                return code;
            }
            set
            {
                code = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }
    }
}
