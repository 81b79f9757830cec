using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// The tests share this process's registry and the registry manager, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrilaLix.renviNo.Tests
{
    /// <summary>
    /// Runs the built installer as a user would, in a scratch folder of its own: the payload
    /// beside the exe, its own HKLM store (MONO_REGISTRY_PATH), HOME and TEMP, and the stand-in
    /// host programs on PATH. The registry is read back from Mono's store files.
    /// </summary>
    public class InstallerRun
    {
        public static readonly string RepoDir = FindRepoDir();

        public readonly string Root = Path.Combine(Path.GetTempPath(), "installer-" + Guid.NewGuid().ToString("N"));
        public string InstallDir { get { return Path.Combine(Root, "inst"); } }
        public string DataDir { get { return Path.Combine(Root, "data"); } }
        public string AppDir { get { return Path.Combine(Root, "app"); } }
        public string Home { get { return Path.Combine(Root, "home"); } }
        public string Temp { get { return Path.Combine(Root, "tmp"); } }
        public string MachineStore { get { return Path.Combine(Root, "reg"); } }

        public InstallerRun()
        {
            foreach (string dir in new[] { Home, Temp, MachineStore, Path.Combine(Root, "cwd") })
            {
                Directory.CreateDirectory(dir);
            }
        }

        public static string NewScratchDir()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "test-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        private static string FindRepoDir()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "payload")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        /// <summary>
        /// A fresh copy of the installer and the payload, as a download would give them.
        /// </summary>
        public void LayOutInstaller()
        {
            if (Directory.Exists(AppDir))
            {
                Directory.Delete(AppDir, true);
            }
            Directory.CreateDirectory(AppDir);
            string binDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(binDir, "*.dll").Concat(new[] { Path.Combine(binDir, "Installer.exe") }))
            {
                File.Copy(file, Path.Combine(AppDir, Path.GetFileName(file)));
            }
            Common.Utils.CopyRecursive(Path.Combine(RepoDir, "stubs", "payload"), AppDir);
        }

        public int Install(string installDir = null, string dataDir = null)
        {
            LayOutInstaller();
            return Start(installDir, dataDir);
        }

        public int Start(string installDir = null, string dataDir = null)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\" \"{2}\"",
                Path.Combine(AppDir, "Installer.exe"), installDir ?? InstallDir, dataDir ?? DataDir));
            start.UseShellExecute = false;
            start.WorkingDirectory = Path.Combine(Root, "cwd");
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["TMPDIR"] = Temp;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = MachineStore;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["PATH"] = Path.Combine(RepoDir, "stubs", "host") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(start))
            {
                if (!process.WaitForExit(180000))
                {
                    process.Kill();
                    throw new TimeoutException("The installer did not finish");
                }
                return process.ExitCode;
            }
        }

        private string KeyDir(string store, string keyPath)
        {
            return Path.Combine(new[] { store }.Concat(keyPath.ToLowerInvariant().Split('\\')).ToArray());
        }

        public bool KeyExists(string keyPath)
        {
            return Directory.Exists(KeyDir(Path.Combine(MachineStore, "LocalMachine"), keyPath));
        }

        /// <summary>
        /// A value of an HKLM key as its text; a multi-string's parts joined with ','. Null when absent.
        /// </summary>
        public string Value(string keyPath, string name)
        {
            string file = Path.Combine(KeyDir(Path.Combine(MachineStore, "LocalMachine"), keyPath), "values.xml");
            if (!File.Exists(file))
            {
                return null;
            }
            XElement value = XDocument.Load(file).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name);
            if (value == null)
            {
                return null;
            }
            return value.Elements("string").Any() ? string.Join(",", value.Elements("string").Select(s => s.Value)) : value.Value;
        }

        /// <summary>
        /// Writes a DWORD (int) or multi-string (string[]) value into the store, as another
        /// program would have left it.
        /// </summary>
        public void SetValue(string hive, string keyPath, string name, object data)
        {
            string store = hive == "HKCU" ? Path.Combine(Home, ".mono", "registry", "CurrentUser") : Path.Combine(MachineStore, "LocalMachine");
            string dir = KeyDir(store, keyPath);
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "values.xml");
            XDocument doc = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("values"));
            doc.Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
            string[] strings = data as string[];
            doc.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", strings != null ? "string-array" : "int"),
                strings != null ? (object)strings.Select(s => new XElement("string", s)) : data));
            doc.Save(file);
        }
    }
}
