/*
 * Carries out one update run: it reads a JSON startup instruction, shows its release notes, waits
 * for the launching process to exit, then updates the app part and then the data part, and finally
 * starts the main program again. For each part it fetches a manifest from a URL built from the
 * update address, channel and section. It downloads every listed file into a temp staging folder
 * and checks its SHA-256, runs the manifest's delete, move and copy operations under the app root,
 * and then copies the staged files over. Every step is reported through the form's status, log and
 * progress methods, and the form is allowed to close when the run ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CalmeNix
{
    /// <summary>
    /// Runs one update from a startup instruction and reports each step to the window.
    /// </summary>
    internal sealed class UpdateRunner
    {
        /// <summary>
        /// Window that receives every status, log and progress call made during the run.
        /// </summary>
        private readonly UpdaterForm form;
        /// <summary>
        /// One client shared by the manifest fetch and every file download of both parts.
        /// </summary>
        private readonly HttpClient client = new HttpClient();

        internal UpdateRunner(UpdaterForm form)
        {
            this.form = form;
        }

        /// <summary>
        /// Parts run in a fixed order: app first, then data, and data only if the app part
        /// succeeded or was not required. For example, a forced app part that fails gives
        /// succeeded=false and forcedFailed=true, so data is skipped and the main program is not
        /// started. The same failure without the force flag still starts it.
        /// </summary>
        internal async Task RunAsync(string instructionPath)
        {
            StartupInstruction instruction;
            try
            {
                // A null or empty path goes through the same catch as a missing or malformed file,
                // so the window reports it instead of the run throwing.
                if (string.IsNullOrEmpty(instructionPath))
                {
                    throw new ArgumentException(UpdaterLocale.Text("未指定启动指令文件。", "No startup instruction file was given."));
                }
                // An empty file deserializes to null.
                instruction = JsonConvert.DeserializeObject<StartupInstruction>(File.ReadAllText(instructionPath))
                    ?? throw new JsonException(UpdaterLocale.Text("启动指令为空。", "The startup instruction is empty."));
            }
            catch (Exception ex)
            {
                form.SetStatus(UpdaterLocale.Text("无法读取启动指令", "The startup instruction could not be read"));
                form.AppendLog(UpdaterLocale.Text("读取启动指令失败：", "Reading the startup instruction failed: ") + ex.Message);
                // Close must be enabled here because this early return skips the AllowClose call
                // at the end of the method.
                form.AllowClose();
                return;
            }

            // The notes are set before waiting, so they are already on screen while the parent is
            // still running.
            form.SetMarkdownHtml(MarkdownHtmlBuilder.Build(instruction));
            // No manifest is fetched and no file is touched until the parent process has exited,
            // or at once if none was given.
            await WaitForParentAsync(instruction.ParentProcessId);

            // A failed part ends the run; the main program is held back only when that part is forced.
            bool succeeded = true;
            bool forcedFailed = false;
            if (instruction.IsAppUpdateRequired)
            {
                succeeded = await UpdatePartAsync(instruction, "app");
                forcedFailed = !succeeded && instruction.IsAppForceUpdate;
            }
            // When the app part has failed, succeeded is already false, so the data part is
            // skipped.
            if (succeeded && instruction.IsDataUpdateRequired)
            {
                succeeded = await UpdatePartAsync(instruction, "data_package");
                // This is reached only after the app part succeeded or was skipped, so
                // forcedFailed reflects the data part's own force flag.
                forcedFailed = !succeeded && instruction.IsDataForceUpdate;
            }
            // A failure in a part that is not forced still lets the main program start.
            if (!forcedFailed)
            {
                StartMainProgram(instruction);
            }

            // The status reflects whether the last attempted part succeeded.
            form.SetStatus(succeeded ? UpdaterLocale.Text("更新完成", "Update finished") : UpdaterLocale.Text("更新失败", "Update failed"));
            form.AllowClose();
        }

        /// <summary>
        /// Returns at once for a non-positive id, an id with no live process, or a process that has
        /// already exited. Otherwise it polls HasExited every 500 ms with no time limit.
        /// </summary>
        private async Task WaitForParentAsync(int processId)
        {
            if (processId <= 0)
            {
                return;
            }
            Process parent;
            try
            {
                parent = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                // The process has already exited.
                return;
            }
            // Disposing the Process object only releases the handle; the watched process is not
            // affected.
            using (parent)
            {
                if (parent.HasExited)
                {
                    return;
                }
                form.SetStatus(UpdaterLocale.Text("正在等待主程序退出", "Waiting for the main program to exit"));
                form.AppendLog(string.Format(UpdaterLocale.Text("等待进程 {0} 退出……", "Waiting for process {0} to exit..."), processId));
                // Polled, as Mono's WaitForExit returns at once for a process it did not start.
                while (!parent.HasExited)
                {
                    await Task.Delay(500);
                }
                form.AppendLog(UpdaterLocale.Text("主程序已退出。", "The main program has exited."));
            }
        }

        /// <summary>
        /// Updates one part, whose section name is both the manifest folder on the server and the
        /// staging subfolder. Any exception is caught, logged and turned into false, so the caller
        /// decides what a failure means.
        /// </summary>
        private async Task<bool> UpdatePartAsync(StartupInstruction instruction, string section)
        {
            string partName = section == "app" ? UpdaterLocale.Text("主程序", "application") : UpdaterLocale.Text("数据包", "data package");
            try
            {
                form.SetStatus(string.Format(UpdaterLocale.Text("正在获取{0}更新清单", "Fetching the {0} manifest"), partName));
                string manifestUrl = string.Format("{0}/{1}/{2}/manifest.json", instruction.AutoUpdaterUrl.TrimEnd('/'), instruction.Channel.Trim('/'), section);
                form.AppendLog(UpdaterLocale.Text("获取更新清单：", "Fetching manifest: ") + manifestUrl);
                string manifestText;
                using (HttpResponseMessage response = await client.GetAsync(manifestUrl))
                {
                    // A non-success status throws here and ends the part through the catch below.
                    response.EnsureSuccessStatusCode();
                    manifestText = await response.Content.ReadAsStringAsync();
                }
                ManifestModel manifest = JsonConvert.DeserializeObject<ManifestModel>(manifestText);
                // A manifest without a files list counts as empty, so only its operations run.
                List<ManifestFileItem> files = manifest.files ?? new List<ManifestFileItem>();

                // Everything is downloaded and checked before anything under app_root_path changes.
                string stagingRoot = Path.Combine(Path.GetTempPath(), UpdaterLocale.TempDirectoryName, section);
                form.SetStatus(string.Format(UpdaterLocale.Text("正在下载{0}文件", "Downloading the {0} files"), partName));
                for (int i = 0; i < files.Count; i++)
                {
                    ManifestFileItem file = files[i];
                    // Counting is 1-based, so the last file shows, for example, 1/1.
                    form.SetFileProgress(i + 1, files.Count, file.path);
                    Uri url = string.IsNullOrEmpty(manifest.base_url) ? new Uri(file.url) : new Uri(new Uri(manifest.base_url), file.url);
                    form.AppendLog(UpdaterLocale.Text("下载：", "Downloading: ") + url);
                    // Staged files keep the manifest's relative path, so the install loop finds
                    // each one by the same path.
                    string staged = Path.Combine(stagingRoot, file.path);
                    await DownloadAsync(url, staged);
                    // A file without a sha256 value is installed unchecked.
                    if (!string.IsNullOrEmpty(file.sha256))
                    {
                        string actual;
                        using (SHA256 sha = SHA256.Create())
                        using (FileStream stream = File.OpenRead(staged))
                        {
                            // BitConverter yields uppercase hex with dashes. Removing the dashes
                            // and comparing case-insensitively accepts a manifest hash in either
                            // case.
                            actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                        }
                        if (!string.Equals(actual, file.sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException(string.Format(UpdaterLocale.Text("{0} 校验失败：SHA-256 为 {1}，应为 {2}。", "{0} failed its check: SHA-256 is {1}, expected {2}."), file.path, actual, file.sha256));
                        }
                    }
                }

                form.SetStatus(string.Format(UpdaterLocale.Text("正在安装{0}文件", "Installing the {0} files"), partName));
                // Operations run before the staged files are copied in, so no file installed by
                // this manifest is removed by one of its own delete operations. A missing
                // operations list means none.
                foreach (ManifestOperationItem operation in manifest.operations ?? new List<ManifestOperationItem>())
                {
                    ApplyOperation(instruction.AppRootPath, operation);
                }
                foreach (ManifestFileItem file in files)
                {
                    string target = Path.Combine(instruction.AppRootPath, file.path);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Overwrite is on, so an existing file at the target is replaced.
                    File.Copy(Path.Combine(stagingRoot, file.path), target, true);
                    form.AppendLog(UpdaterLocale.Text("已安装：", "Installed: ") + file.path);
                }
                form.AppendLog(string.Format(UpdaterLocale.Text("{0}更新完成。", "The {0} update is finished."), partName));
                return true;
            }
            catch (Exception ex)
            {
                // GetBaseException logs the innermost exception's message rather than that of any
                // wrapper around it.
                form.AppendLog(string.Format(UpdaterLocale.Text("{0}更新失败：{1}", "The {0} update failed: {1}"), partName, ex.GetBaseException().Message));
                return false;
            }
        }

        /// <summary>
        /// Streams the response body into target in 80 KB chunks and reports the running byte count
        /// after each write. The target's folder is created first, and File.Create truncates any
        /// earlier staged copy.
        /// </summary>
        private async Task DownloadAsync(Uri url, string target)
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body is read as a
            // stream instead of being buffered whole.
            using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // With no Content-Length the total is passed as 0, which the form shows as 0%.
                long length = response.Content.Headers.ContentLength ?? 0;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (FileStream output = File.Create(target))
                {
                    byte[] buffer = new byte[81920];
                    long received = 0;
                    int read;
                    form.SetBytesProgress(0, length);
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read);
                        received += read;
                        form.SetBytesProgress(received, length);
                    }
                }
            }
        }

        /// <summary>
        /// Paths are relative to rootPath. "delete" removes a file or a whole folder, "move" and
        /// "copy" share the target handling below, and any other action is logged and skipped.
        /// </summary>
        private void ApplyOperation(string rootPath, ManifestOperationItem operation)
        {
            string path = Path.Combine(rootPath, operation.path);
            switch (operation.action)
            {
                case "delete":
                    DeletePath(path);
                    form.AppendLog(UpdaterLocale.Text("已删除：", "Deleted: ") + operation.path);
                    return;
                case "move":
                case "copy":
                    break;
                default:
                    form.AppendLog(string.Format(UpdaterLocale.Text("未知操作 {0}，已跳过。", "Unknown action {0}, skipped."), operation.action));
                    return;
            }

            string target = Path.Combine(rootPath, operation.target_path);
            // An existing target is left alone and the operation skipped unless overwrite_target
            // is set. In that case the target is removed first, because Move and this Copy call do
            // not overwrite.
            if (File.Exists(target) || Directory.Exists(target))
            {
                if (!operation.overwrite_target)
                {
                    form.AppendLog(string.Format(UpdaterLocale.Text("{0} 已存在，跳过 {1}。", "{0} already exists, {1} skipped."), operation.target_path, operation.action));
                    return;
                }
                DeletePath(target);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Both calls act on files only, so a folder at path makes them throw and fails the
            // whole part.
            if (operation.action == "move")
            {
                File.Move(path, target);
            }
            else
            {
                File.Copy(path, target);
            }
            string done = operation.action == "move" ? UpdaterLocale.Text("已移动：", "Moved: ") : UpdaterLocale.Text("已复制：", "Copied: ");
            form.AppendLog(string.Format("{0}{1} -> {2}", done, operation.path, operation.target_path));
        }

        /// <summary>
        /// Does nothing when path names neither a folder nor a file, so deleting something already
        /// gone is not an error. A folder is removed with all of its contents.
        /// </summary>
        private static void DeletePath(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            else if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private void StartMainProgram(StartupInstruction instruction)
        {
            // No path or a missing file skips the start without any log entry.
            if (string.IsNullOrEmpty(instruction.MainExecutablePath) || !File.Exists(instruction.MainExecutablePath))
            {
                return;
            }
            try
            {
                // The file is started directly, not through the shell, with the app root as its
                // working folder. The Process object is disposed at once because the updater does
                // not wait for it.
                Process.Start(new ProcessStartInfo(instruction.MainExecutablePath)
                {
                    WorkingDirectory = instruction.AppRootPath,
                    UseShellExecute = false,
                }).Dispose();
                form.AppendLog(UpdaterLocale.Text("已启动主程序：", "Started the main program: ") + instruction.MainExecutablePath);
            }
            catch (Exception ex)
            {
                // A failed start is only logged; it does not change the run's final status.
                form.AppendLog(UpdaterLocale.Text("启动主程序失败：", "Starting the main program failed: ") + ex.Message);
            }
        }
    }
}
