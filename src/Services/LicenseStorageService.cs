/*
 * Keeps one LicenseInfo as indented JSON in license.json, inside a HappyTyping folder under the
 * user's roaming application data. Save creates the folder when needed and overwrites the file.
 * Load gives null when no file exists. When reading or parsing throws, Load deletes the file and
 * gives null, so a damaged file is treated as if nothing had been saved.
 */
using HappyTyping.Models;
using System.IO;
using System.Text.Json;

namespace HappyTyping.Services
{
    public class LicenseStorageService
    {
        private readonly string _folderPath;
        private readonly string _filePath;

        public LicenseStorageService()
        {
            _folderPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HappyTyping");

            _filePath = Path.Combine(_folderPath, "license.json");
        }

        public void Save(LicenseInfo info)
        {
            Directory.CreateDirectory(_folderPath);

            string json = JsonSerializer.Serialize(info, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            File.WriteAllText(_filePath, json);
        }

        public LicenseInfo Load()
        {
            if (!File.Exists(_filePath))
                return null;

            try
            {
                string json = File.ReadAllText(_filePath);

                return JsonSerializer.Deserialize<LicenseInfo>(json);
            }
            catch
            {
                Delete();
                return null;
            }
        }

        public void Delete()
        {
            if (File.Exists(_filePath))
                File.Delete(_filePath);
        }
    }



}
