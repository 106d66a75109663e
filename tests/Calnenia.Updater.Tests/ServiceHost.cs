/*
 * Builds throwaway installations of the updater service for tests and drives each one as a
 * separate process. The constructor copies the build output into a fresh folder and seeds
 * in-memory configuration objects. Start serializes those objects into the folder, launches the
 * service and waits until its pipe answers. Pipe and Invoke then call server methods through a
 * link to that pipe, and ReadConfiguration reads back what the service saved. Stop, which Dispose
 * also calls, ends the process through the pid in its lock file. The static helpers poll for
 * conditions, run shell commands and compile small setup executables for the service to install.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Configuration;
using Calnenia.Updater.Libs.InterprocessComm;
using Microsoft.CSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calnenia.Updater.Tests
{
    /// <summary>
    /// One installation of the updater: a copy of the build output in a folder of its own, whose
    /// service runs with mono-service (in a network namespace, under a host name, when given) and
    /// is reached over its pipe.
    /// </summary>
    public sealed class ServiceHost : IDisposable
    {
        /// <summary>
        /// Every installation folder, and the folder holding this process's pipe links, lives under
        /// this path.
        /// </summary>
        public static readonly string Root = "/tmp/calnenia-tests";
        static readonly string BuildOutput;

        /// <summary>
        /// The test assembly must sit somewhere beneath the folder holding the solution file. If no
        /// ancestor folder has that file, dir eventually becomes null and the loop throws.
        /// </summary>
        static ServiceHost()
        {
            // The pipe path of a process is fixed at its first use, so this test process reaches
            // each service through a link in its own temp folder.
            Directory.CreateDirectory(Path.Combine(Root, "pipes"));
            // Path.GetTempPath reads TMPDIR on Unix, so the Pipe getter places its pipe links in
            // Root/pipes.
            Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "pipes"));
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Calnenia.Updater.slnx")))
                dir = dir.Parent;
            BuildOutput = Path.Combine(dir.FullName, "bin");
        }

        readonly string _Netns, _HostName;
        PipeClient _Pipe;

        public string Folder { get; }
        public UpdaterConfiguration Configuration { get; } = new UpdaterConfiguration();
        public ProcessesConfiguration Processes { get; } = new ProcessesConfiguration();
        public UiRecorder Ui { get; } = new UiRecorder();

        public ServiceHost(string name, string ipAddress, string netns = null, string hostName = null)
        {
            Folder = Path.Combine(Root, name);
            _Netns = netns;
            _HostName = hostName;
            // Deletes a folder left over from an earlier run of the same test, so no stale
            // configuration, lock or log reaches the new service.
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            Directory.CreateDirectory(Folder);
            // Only top-level .dll, .exe and .config files are copied; subfolders of the build
            // output are not.
            foreach (var file in Directory.GetFiles(BuildOutput).Where(x => new[] { ".dll", ".exe", ".config" }.Contains(Path.GetExtension(x))))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            Configuration.Settings.FirstRun = false;
            Configuration.Settings.IPAddress = ipAddress;
        }

        /// <summary>
        /// Name of the configuration file that Start writes and ReadConfiguration reads back.
        /// </summary>
        string ConfigFile => Path.Combine(Folder, "eb9eb5a1-33a8-4cc3-bd71-da4de845510e.xml");
        string ProcessesFile => Path.Combine(Folder, "749b2fc3-1dd3-4f37-b14c-e6aa41852733.xml");
        /// <summary>
        /// mono-service writes the service's pid into this file because of the -l option, and Stop
        /// relies on that file.
        /// </summary>
        string LockFile => Path.Combine(Folder, "service.lock");
        /// <summary>
        /// The service runs with TMPDIR set to Folder, so its pipe file appears here rather than in
        /// the shared temp folder.
        /// </summary>
        public string PipeFile => Path.Combine(Folder, "CoreFxPipe_" + PipesCommon.PIPE_NAME);
        public string Log => ReadShared(Path.Combine(Folder, "Logs", "mono-service.log"));


        public void Start()
        {
            // Both files are written before launch so the service reads them at startup. Changes
            // made to Configuration or Processes after Start have no effect until the next Start.
            Write(ConfigFile, Configuration);
            Write(ProcessesFile, Processes);
            var service = $"mono-service -l:{LockFile} -d:{Folder} {Path.Combine(Folder, "Calnenia.Updater.Service.exe")}";
            // The wrappers nest in this order: the hostname change runs inside a new UTS
            // namespace, and the network namespace wraps both. exec replaces the inner shell with
            // mono-service.
            if (_HostName != null)
                service = $"unshare -u sh -c 'hostname {_HostName}; exec {service}'";
            if (_Netns != null)
                service = $"ip netns exec {_Netns} {service}";
            // The environment prefix applies to the outermost command and is inherited by
            // everything it runs. MONO_REGISTRY_PATH points the service's registry at the folder
            // that WriteRegistryWorkArea fills.
            Run(service, $"TMPDIR={Folder} MONO_REGISTRY_PATH={Path.Combine(Folder, "registry")}");
            // The log is attached to the assertion message so that a failed start shows the
            // service's own output.
            Assert.True(WaitFor(() => File.Exists(PipeFile), 30), "service did not start:\n" + Log);
            // The pipe opens before the engine exists; the engine's status carries a message.
            Assert.True(WaitFor(() => Invoke<Tuple<bool, MessageLogger>>("GetConnectionStatus").Item2.ToString() != "", 30), "engine did not start:\n" + Log);
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Connects this test to the service's pipe; the recorder takes the service's callbacks.
        /// </summary>
        public PipeClient Pipe
        {
            get
            {
                // The link is created only on first use. ln -sfn replaces a link left by an
                // earlier host, so the fixed pipe name in the temp folder always points at this
                // host's pipe.
                if (_Pipe == null)
                {
                    Run($"ln -sfn {PipeFile} {Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + PipesCommon.PIPE_NAME)}");
                    // Ui receives the service's callbacks. Connect waits up to 10000 ms.
                    _Pipe = new PipeClient(PipesCommon.PIPE_NAME, PipeDirection.InOut, Ui);
                    _Pipe.Connect(10000);
                }
                return _Pipe;
            }
        }

        /// <summary>
        /// This call goes through Pipe, so the first Invoke also opens the connection.
        /// </summary>
        public T Invoke<T>(string method, params object[] args) => Pipe.InvokeServerMethod<T>(method, args);

        public UpdaterConfiguration ReadConfiguration() => Read<UpdaterConfiguration>(ConfigFile);
        public ProcessesConfiguration ReadProcesses() => Read<ProcessesConfiguration>(ProcessesFile);

        public void Stop()
        {
            // The client is dropped first so that the next Start followed by Invoke reconnects
            // through a fresh link.
            _Pipe?.Dispose();
            _Pipe = null;
            // With no lock file, the service was never started or has already stopped, which also
            // makes a second Dispose harmless.
            if (!File.Exists(LockFile))
                return;
            var pid = File.ReadAllText(LockFile).Trim();
            Run($"kill -TERM {pid}");
            // mono-service removes the lock file on exit. If that has not happened within 20
            // seconds, the process is killed and the lock is removed by hand so that a later Start
            // is not blocked.
            if (!WaitFor(() => !File.Exists(LockFile), 20))
                Run($"kill -KILL {pid}; rm -f {LockFile}");
        }

        public void Dispose() => Stop();

        #region Helpers

        /// <summary>
        /// Waits until the condition holds; a file that the service is still writing counts as not yet.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            // The condition is always checked at least once, even when seconds is 0. After that it
            // is retried every 200 ms until the deadline passes.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!Holds(condition))
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>
        /// A half-written file surfaces as an IOException. An empty or partial XML file makes
        /// XmlSerializer throw InvalidOperationException, as do Single and First on no match. All
        /// of these count as false.
        /// </summary>
        static bool Holds(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is IOException)
            {
                return false;
            }
        }

        public static string Run(string command, string env = "")
        {
            // The command runs under /bin/sh -c inside double quotes, with its double quotes
            // escaped. env is a prefix of NAME=value pairs for that command. The returned text is
            // stdout followed by stderr.
            var p = Process.Start(new ProcessStartInfo("/bin/sh", $"-c \"{env} {command.Replace("\"", "\\\"")}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        static string ReadShared(string file)
        {
            // A missing file reads as an empty string. For Read, that makes deserialization throw,
            // which WaitFor treats as not yet.
            if (!File.Exists(file))
                return "";
            // FileShare.ReadWrite allows reading a file that the running service still holds open
            // for writing.
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        static void Write<T>(string file, T graph)
        {
            // StreamWriter overwrites any existing file.
            using (var writer = new StreamWriter(file))
                new XmlSerializer(typeof(T)).Serialize(writer, graph);
        }

        static T Read<T>(string file)
        {
            using (var reader = new StringReader(ReadShared(file)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        /// <summary>
        /// Compiles a tiny setup program carrying a product name and version. Run silently, it
        /// writes installed.txt (product, version, arguments) into its /DIR= folder.
        /// </summary>
        public static string BuildSetup(string file, string product, string version, int exitCode = 0)
        {
            // The generated program takes the first argument starting with /DIR=, drops those 5
            // characters and surrounding quotes, and creates that folder. It then writes
            // installed.txt as the product, the version and all arguments joined by spaces, and
            // exits with exitCode.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var source = $@"using System; using System.IO; using System.Linq; using System.Reflection;
[assembly: AssemblyProduct(""{product}"")] [assembly: AssemblyFileVersion(""{version}"")] [assembly: AssemblyInformationalVersion(""{version}"")]
class Setup {{ static int Main(string[] args) {{
    var dir = args.First(a => a.StartsWith(""/DIR="")).Substring(5).Trim('""');
    Directory.CreateDirectory(dir);
    File.WriteAllText(Path.Combine(dir, ""installed.txt""), ""{product} {version} "" + string.Join("" "", args));
    return {exitCode}; }} }}";
            // The version goes into both the file version and the informational version
            // attributes, so whichever of them the service reads yields the same value.
            var options = new CompilerParameters(new[] { "System.dll", "System.Core.dll" }, file) { GenerateExecutable = true };
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
            // Compiler errors become the assertion message. The path is returned so callers can
            // build and use a setup in one expression.
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
            return file;
        }

        #endregion
    }
}
