using System;
using System.IO;
using System.Threading;
using DotNetAgent.Util;

namespace AutoUpdate.Tests
{
    // The updater keeps its state in fixed places of the agent home (update.info, iisagent.info, the downloaded installers),
    // which the helper-service tests (linking this file) use too: while held, this puts them aside and gives them back
    // afterwards.
    public sealed class UpdaterHome : IDisposable
    {
        public static readonly string Installer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DotNetAgentUpdater" + AgentUtility.ProcessType + ".msi");
        public static readonly string IISInstaller = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "EvsavoWindowsAgent.msi");
        private static readonly string Lock = Path.Combine(AgentUtility.GetDotNetAgentPath(), "updater-tests.lock");
        private readonly string[] infos = { AgentUtility.GetUpdateInfoPath(), Path.Combine(AgentUtility.GetDotNetAgentPath(), "iisagent.info") };
        private readonly string[] savedInfos;

        public UpdaterHome()
        {
            for (int i = 0; i < 600; i++)
            {
                try { File.Open(Lock, FileMode.CreateNew).Dispose(); break; }
                catch (IOException) { Thread.Sleep(200); }
            }
            savedInfos = Array.ConvertAll(infos, info => File.Exists(info) ? File.ReadAllText(info) : null);
            Reset();
        }

        public void Reset()
        {
            Array.ForEach(infos, File.Delete);
            File.Delete(Installer);
            File.Delete(IISInstaller);
        }

        public void Dispose()
        {
            Reset();
            for (int i = 0; i < infos.Length; i++)
                if (savedInfos[i] != null)
                    File.WriteAllText(infos[i], savedInfos[i]);
            File.Delete(Lock);
        }
    }
}
