/*
 * Runs the real updater window end to end against a local HttpListener that serves files from a
 * temp "site" folder, with a separate app root for each test. A test writes manifests and files,
 * then writes an instruction that points at the listener and names a shell script as the main
 * program. It shows the window on the shared UI thread and reads the control texts back once Close
 * is enabled. The cases cover a full install of both parts, a forced part that fails its hash
 * check, and an instruction file that cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalmeNix.Tests
{
    public sealed class UpdateRunnerTests : IDisposable
    {
        /// <summary>
        /// Unique for each test instance; Dispose deletes it along with everything under it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
        private readonly string appRoot;
        private readonly HttpListener listener = new HttpListener();
        private readonly List<string> requests = new List<string>();
        private readonly string url;
        private Process parent;
        /// <summary>
        /// Set by the server thread when any request arrives while the parent process is still
        /// running. Nothing clears it again.
        /// </summary>
        private bool requestedBeforeParentExit;

        public UpdateRunnerTests()
        {
            appRoot = Path.Combine(root, "app_root");
            Directory.CreateDirectory(appRoot);
            // Binding to port 0 lets the system choose a free port; the probe is stopped so the
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            // The server loop runs in the background for the life of the instance.
            Task.Run(Serve);
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync throw, which ends Serve.
            listener.Close();
            Directory.Delete(root, true);
        }

        [Fact]
        public void BothPartsAreInstalledAndTheMainProgramStarts()
        {
            Write("site/files/bin/app.txt", "new app");
            Write("site/files/d.txt", "new data");
            Manifest("app", "\"base_url\": \"" + url + "/files/\", \"files\": [{ \"path\": \"bin/app.txt\", \"url\": \"bin/app.txt\", \"sha256\": \"" + Sha("new app") + "\" }],"
                + " \"operations\": [{ \"action\": \"delete\", \"path\": \"old\" }, { \"action\": \"move\", \"path\": \"a.txt\", \"target_path\": \"moved/a.txt\" }]");
            // The upper-case hash checks that matching ignores case. Copying onto the existing
            // kept.txt without overwrite_target must leave it unchanged, and "rename" is an
            // unknown action that is only logged.
            Manifest("data_package", "\"files\": [{ \"path\": \"data/d.txt\", \"url\": \"" + url + "/files/d.txt\", \"sha256\": \"" + Sha("new data").ToUpperInvariant() + "\" }],"
                + " \"operations\": [{ \"action\": \"copy\", \"path\": \"b.txt\", \"target_path\": \"c.txt\" }, { \"action\": \"copy\", \"path\": \"b.txt\", \"target_path\": \"kept.txt\" }, { \"action\": \"rename\", \"path\": \"b.txt\" }]");
            Write("app_root/old/x.txt", "old");
            Write("app_root/a.txt", "a");
            Write("app_root/b.txt", "b");
            Write("app_root/kept.txt", "kept");

            // A sleep process gives the runner a live parent to wait for, for about two seconds.
            parent = Process.Start("sleep", "2");

            Dictionary<string, string> window = RunWindow(Instruction(parent.Id));

            Assert.Contains(string.Format(UpdaterLocale.Text("等待进程 {0} 退出……", "Waiting for process {0} to exit..."), parent.Id), window["logTextBox"]);
            Assert.False(requestedBeforeParentExit);
            Assert.Equal("new app", Read("app_root/bin/app.txt"));
            Assert.Equal("new data", Read("app_root/data/d.txt"));
            Assert.False(Directory.Exists(Path.Combine(appRoot, "old")));
            Assert.False(File.Exists(Path.Combine(appRoot, "a.txt")));
            Assert.Equal("a", Read("app_root/moved/a.txt"));
            Assert.Equal("b", Read("app_root/c.txt"));
            Assert.Equal("kept", Read("app_root/kept.txt"));
            Assert.Equal(UpdaterLocale.Text("更新完成", "Update finished"), window["statusLabel"]);
            Assert.Equal("True", window["closeButton"]);
            // The file label keeps the last file of the last part, here the data file.
            Assert.Equal("1/1  data/d.txt", window["fileProgressLabel"]);
            Assert.Equal("100%", window["percentLabel"]);
            // The main program is started without waiting, so its output file is polled for up to
            // 10 seconds. The file holds the script's working folder.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(appRoot, "started.txt")), 10000));
            Assert.Equal(appRoot, Read("app_root/started.txt").Trim());
        }

        [Fact]
        public void AForcedPartWithABadHashChangesNothingAndHoldsTheMainProgram()
        {
            Write("site/files/app.txt", "new app");
            // The listed hash belongs to other text, and the instruction marks the app part as
            // forced, so the app part fails.
            Manifest("app", "\"base_url\": \"" + url + "/files/\", \"files\": [{ \"path\": \"app.txt\", \"url\": \"app.txt\", \"sha256\": \"" + Sha("other") + "\" }],"
                + " \"operations\": [{ \"action\": \"delete\", \"path\": \"app.txt\" }]");
            Write("app_root/app.txt", "old app");

            Dictionary<string, string> window = RunWindow(Instruction(0));

            // Only the original file remains: the delete operation never ran and nothing was
            // copied in, because hashes are checked before any change.
            Assert.Equal(new[] { Path.Combine(appRoot, "app.txt") }, Directory.GetFileSystemEntries(appRoot));
            Assert.Equal("old app", Read("app_root/app.txt"));
            // Once the forced app part has failed, the data manifest is never requested.
            Assert.DoesNotContain(requests.ToArray(), r => r.Contains("data_package"));
            Assert.Equal(UpdaterLocale.Text("更新失败", "Update failed"), window["statusLabel"]);
            Assert.Equal("True", window["closeButton"]);
            // Gives a main program that was started by mistake time to write its file before the
            // check for its absence.
            Thread.Sleep(1000);
            Assert.False(File.Exists(Path.Combine(appRoot, "started.txt")));
        }

        [Fact]
        public void AMissingInstructionIsToldAndCloseIsEnabled()
        {
            // The instruction file does not exist, so reading it fails, and the file name appears
            // in the logged exception message.
            Dictionary<string, string> window = RunWindow(Path.Combine(root, "missing.json"));

            Assert.Equal(UpdaterLocale.Text("无法读取启动指令", "The startup instruction could not be read"), window["statusLabel"]);
            Assert.Contains("missing.json", window["logTextBox"]);
            Assert.Equal("True", window["closeButton"]);
        }

        // Shows the window as Program.Main does and, once Close is enabled, reads its controls'
        // texts by name (the Close button gives its Enabled state) and closes it.
        private static Dictionary<string, string> RunWindow(string instructionPath)
        {
            Dictionary<string, string> texts = new Dictionary<string, string>();
            UiThread.Run(() =>
            {
                UpdaterForm form = new UpdaterForm(instructionPath);
                Control close = form.Controls.Find("closeButton", true)[0];
                // The reading is posted with BeginInvoke so it runs later from the message loop
                // instead of inside the EnabledChanged event.
                close.EnabledChanged += (sender, e) => form.BeginInvoke(new Action(() =>
                {
                    foreach (string name in new[] { "statusLabel", "fileProgressLabel", "percentLabel", "logTextBox" })
                    {
                        texts[name] = form.Controls.Find(name, true)[0].Text;
                    }
                    texts["closeButton"] = close.Enabled.ToString();
                    form.Close();
                }));
                // Application.Run blocks until form.Close ends the loop, so texts is filled before
                // UiThread.Run returns.
                Application.Run(form);
            });
            return texts;
        }

        /// <summary>
        /// Writes a shell script that records its working folder in started.txt, and an instruction
        /// that requires both parts but forces only the app part. A parentProcessId of 0 makes the
        /// runner skip waiting.
        /// </summary>
        private string Instruction(int parentProcessId)
        {
            string main = Path.Combine(root, "main.sh");
            File.WriteAllText(main, "#!/bin/sh\npwd > started.txt\n");
            // The runner starts the script directly, so it must be executable.
            Process.Start("chmod", "+x " + main).WaitForExit();
            string path = Path.Combine(root, "instruction.json");
            // The update address ends in "/" so the runner's trimming is exercised.
            File.WriteAllText(path, "{ \"channel\": \"stable\", \"auto_updater_url\": \"" + url + "/\", \"main_executable_path\": \"" + main
                + "\", \"app_root_path\": \"" + appRoot + "\", \"parent_process_id\": " + parentProcessId
                + ", \"is_app_update_required\": true, \"is_data_update_required\": true, \"is_app_force_update\": true }");
            return path;
        }

        private void Manifest(string section, string body)
        {
            Write("site/stable/" + section + "/manifest.json", "{ " + body + " }");
        }

        private void Write(string relativePath, string text)
        {
            string path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private string Read(string relativePath)
        {
            return File.ReadAllText(Path.Combine(root, relativePath));
        }

        /// <summary>
        /// Returns lower-case hex; one caller converts it to upper case to test case handling.
        /// </summary>
        private static string Sha(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        // Serves the site folder, 404 for anything else.
        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (requests)
                {
                    requests.Add(context.Request.Url.AbsolutePath);
                    // Both fields are updated under one lock on requests, because the test thread
                    // reads them.
                    requestedBeforeParentExit |= parent != null && !parent.HasExited;
                }
                // The URL path maps straight onto the site folder: /stable/app/manifest.json reads
                // site/stable/app/manifest.json.
                string file = Path.Combine(root, "site", context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                {
                    byte[] bytes = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    // A 404 makes EnsureSuccessStatusCode throw in the runner, which fails that
                    // part.
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
