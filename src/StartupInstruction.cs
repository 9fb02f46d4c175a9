/*
 * Json.NET data contracts whose properties map to snake_case JSON keys through JsonProperty.
 * StartupInstruction carries paths, channel, the parent process id, update and force-update flags,
 * and a raw payload whose "app" and "data_package" sections feed the release-notes page. The
 * manifest types describe a base URL, a list of file operations, and a list of files with SHA-256
 * values and URLs.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalmeNix
{
    /// <summary>
    /// Keys absent from the JSON leave defaults: null strings, 0 for ParentProcessId and false for
    /// every flag; Payload stays an untyped JObject, so its section shapes are only checked when
    /// read.
    /// </summary>
    internal sealed class StartupInstruction
    {
        /// <summary>更新通道</summary>
        [JsonProperty("channel")]
        public string Channel { get; set; }

        /// <summary>更新器地址</summary>
        [JsonProperty("auto_updater_url")]
        public string AutoUpdaterUrl { get; set; }

        /// <summary>主程序路径</summary>
        [JsonProperty("main_executable_path")]
        public string MainExecutablePath { get; set; }

        /// <summary>应用根目录</summary>
        [JsonProperty("app_root_path")]
        public string AppRootPath { get; set; }

        /// <summary>启动程序 PID</summary>
        [JsonProperty("parent_process_id")]
        public int ParentProcessId { get; set; }

        /// <summary>是否需要主程序更新</summary>
        [JsonProperty("is_app_update_required")]
        public bool IsAppUpdateRequired { get; set; }

        /// <summary>是否需要数据包更新</summary>
        [JsonProperty("is_data_update_required")]
        public bool IsDataUpdateRequired { get; set; }

        /// <summary>主程序是否强制更新</summary>
        [JsonProperty("is_app_force_update")]
        public bool IsAppForceUpdate { get; set; }

        /// <summary>数据包是否强制更新</summary>
        [JsonProperty("is_data_force_update")]
        public bool IsDataForceUpdate { get; set; }

        /// <summary>更新数据载荷</summary>
        [JsonProperty("payload")]
        public JObject Payload { get; set; }
    }

    /// <summary>
    /// Both lists are null, not empty, when the JSON omits them, so readers must check before
    /// iterating.
    /// </summary>
    internal sealed class ManifestModel
    {
        [JsonProperty("base_url")]
        public string base_url { get; set; }

        [JsonProperty("operations")]
        public List<ManifestOperationItem> operations { get; set; }

        [JsonProperty("files")]
        public List<ManifestFileItem> files { get; set; }
    }

    /// <summary>
    /// The meaning of each action value is not fixed by this type; it is kept as free text
    /// alongside a source path and a target path.
    /// </summary>
    internal sealed class ManifestOperationItem
    {
        [JsonProperty("action")]
        public string action { get; set; }

        [JsonProperty("path")]
        public string path { get; set; }

        [JsonProperty("target_path")]
        public string target_path { get; set; }

        /// <summary>
        /// Defaults to false when the key is missing.
        /// </summary>
        [JsonProperty("overwrite_target")]
        public bool overwrite_target { get; set; }
    }

    internal sealed class ManifestFileItem
    {
        [JsonProperty("path")]
        public string path { get; set; }

        /// <summary>
        /// Stored as the raw string from the JSON; no hash format or length is enforced here.
        /// </summary>
        [JsonProperty("sha256")]
        public string sha256 { get; set; }

        [JsonProperty("url")]
        public string url { get; set; }
    }
}
