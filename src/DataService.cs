/*
 * Keeps settings and recipe data as JSON files in one per-user folder. LoadData prefers the
 * downloaded production.json there and otherwise reads the copy beside the program. RefreshFromWeb
 * downloads, parses, then saves, in that order. Read is the shared parse step for both data paths.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Sylerix
{
    /// <summary>
    /// Keeps the settings and the last downloaded recipe data in the user's folder, and reads the
    /// data shipped beside the program until an update has been saved.
    /// </summary>
    public sealed class DataService
    {
        private readonly string _folder;
        private readonly string _dataUrl;

        /// <summary>
        /// Defaults to a Nogicook folder under the roaming application data and the DataUrl entry
        /// of the app config; the second constructor lets callers, such as tests, choose both.
        /// </summary>
        public DataService()
            : this(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nogicook"),
                ConfigurationManager.AppSettings["DataUrl"])
        {
        }

        public DataService(string folder, string dataUrl)
        {
            _folder = folder;
            _dataUrl = dataUrl;
        }

        private string SettingsPath { get { return Path.Combine(_folder, "settings.json"); } }
        private string DataPath { get { return Path.Combine(_folder, "production.json"); } }

        public AppSettings LoadSettings()
        {
            // A missing file gives defaults, and a file whose JSON is null also falls back through
            // the ?? below.
            if (!File.Exists(SettingsPath)) return new AppSettings();
            return JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
        }

        public void SaveSettings(AppSettings settings)
        {
            // The folder is created on each save, since settings may be saved before any data
            // download has made it.
            Directory.CreateDirectory(_folder);
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        public ProductionData LoadData()
        {
            string path = File.Exists(DataPath) ? DataPath : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "production.json");
            return Read(File.ReadAllText(path));
        }

        /// <summary>
        /// Throws on any failure, before anything is saved, so the data in use stays as it was.
        /// </summary>
        public ProductionData RefreshFromWeb()
        {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.UserAgent] = BuildEdition.UserAgent;
                string json = client.DownloadString(_dataUrl);
                // Parsing comes before the write, so text that fails to parse throws and the saved
                // production.json keeps its previous contents.
                ProductionData data = Read(json);
                Directory.CreateDirectory(_folder);
                File.WriteAllText(DataPath, json);
                return data;
            }
        }

        private static ProductionData Read(string json)
        {
            ProductionData data = JsonConvert.DeserializeObject<ProductionData>(json);
            // A data file without recipes still yields an empty list, so callers can enumerate
            // without null checks.
            data.recipes = data.recipes ?? new List<Recipe>();
            return data;
        }
    }
}
