namespace ConnectorLib
{
    /// <summary>
    /// The file store of a flash cartridge; paths start with "/".
    /// </summary>
    public interface IROMFileSystem
    {
        public enum FileType
        {
            File,
            Directory
        }

        bool Info(out object info);

        bool List(string path, out (FileType, string)[] items);

        bool Remove(string path);

        bool BootROM(string path);

        bool GetFile(string path, out byte[] data);

        bool PutFile(string path, byte[] data);
    }
}
