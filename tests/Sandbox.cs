using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace SOLVEREN.Tests
{
    /// <summary>
    /// One user's run of SHPIO.exe: a copy of the example farm, an engine folder, Mono's registry
    /// and a temp folder, all in a fresh folder that is deleted afterwards.
    /// </summary>
    internal sealed class Sandbox : IDisposable
    {
        public readonly string Dir;
        public readonly string Farm;
        public readonly string EkrnDir;
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        public Sandbox()
        {
            Dir = Path.Combine(Path.GetTempPath(), "shpio-test-" + Guid.NewGuid().ToString("N"));
            Farm = Path.Combine(Dir, "farm.xml");
            EkrnDir = Path.Combine(Dir, "ekrn");
            Directory.CreateDirectory(EkrnDir);
            Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
            File.Copy(Metadata("ExampleFarm"), Farm);
        }

        public static string Metadata(string key)
        {
            return typeof(Sandbox).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
        }

        public XDocument FarmXml
        {
            get { return XDocument.Load(Farm); }
        }

        /// <summary>
        /// Text of a file the engine stand-in wrote, empty when it wrote none.
        /// </summary>
        public string Ekrn(string fileName)
        {
            string path = Path.Combine(EkrnDir, fileName);
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public void WriteEkrn(string fileName, string text)
        {
            File.WriteAllText(Path.Combine(EkrnDir, fileName), text);
        }

        /// <summary>
        /// Writes values under HKLM in Mono's registry as (name, type, value): type is int or string.
        /// </summary>
        public void SetRegistry(string keyPath, params string[][] values)
        {
            string dir = Path.Combine(Dir, "registry", "LocalMachine", keyPath.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            XElement xml = new XElement("values", values.Select(v => new XElement("value", new XAttribute("name", v[0]), new XAttribute("type", v[1]), v[2])));
            xml.Save(Path.Combine(dir, "values.xml"));
        }

        public Result Run(params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", Metadata("ShpioExe") + " " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["SHAREPOINT_FARM"] = Farm;
            psi.EnvironmentVariables["EKRN_DIR"] = EkrnDir;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            psi.EnvironmentVariables["TMPDIR"] = Path.Combine(Dir, "tmp");
            psi.EnvironmentVariables.Remove("EKRN_ACTION");
            psi.EnvironmentVariables.Remove("EKRN_SKIP");
            foreach (var e in Env)
            {
                psi.EnvironmentVariables[e.Key] = e.Value;
            }
            using (Process p = Process.Start(psi))
            {
                var stdout = p.StandardOutput.ReadToEndAsync();
                var stderr = p.StandardError.ReadToEndAsync();
                if (!p.WaitForExit(120000))
                {
                    p.Kill();
                    throw new TimeoutException("SHPIO did not finish: " + string.Join(" ", args));
                }
                return new Result(p.ExitCode, stdout.Result, stderr.Result);
            }
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }

        public sealed class Result
        {
            public readonly int ExitCode;
            public readonly string Out;
            public readonly string Err;

            public Result(int exitCode, string stdout, string stderr)
            {
                ExitCode = exitCode;
                Out = stdout;
                Err = stderr;
            }

            public override string ToString()
            {
                return "exit " + ExitCode + "\n" + Out + "\n" + Err;
            }
        }
    }
}
