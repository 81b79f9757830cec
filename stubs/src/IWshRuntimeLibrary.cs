// Stand-in for the Windows Script Host shell object (IWshRuntimeLibrary): a shortcut is saved as
// a small text file at its path, naming its target and icon.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    public class WshShell
    {
        public IWshShortcut CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }

        private class WshShortcut : IWshShortcut
        {
            private readonly string mPathLink;

            public WshShortcut(string pathLink)
            {
                mPathLink = pathLink;
            }

            public string TargetPath { get; set; }
            public string IconLocation { get; set; }

            public void Save()
            {
                File.WriteAllText(mPathLink, "TargetPath=" + TargetPath + "\r\nIconLocation=" + IconLocation + "\r\n");
            }
        }
    }
}
