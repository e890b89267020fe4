using System;
using System.IO;

namespace CaldaVel.EFTAdhoc.Services
{
    /// <summary>One uploaded file of a transaction, given by its path on the server.</summary>
    [Serializable()]
    public class EFTFileInfo
    {
        public EFTFileInfo(string path)
        {
            FullPath = path.Trim();
            FileName = Path.GetFileName(FullPath.Replace('\\', '/'));
        }

        public string FullPath { get; private set; }
        public string FileName { get; private set; }
    }
}
