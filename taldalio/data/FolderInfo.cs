using System.Text.Json;

namespace taldalio.data
{
    /// <summary>
    /// Keeps track of the last accessed time for folders, as that is used to determine if sync is necessary.
    /// </summary>
    public class FolderInfo
    {
        public bool Subscribed { get; set; } = false;
        /// <summary>
        /// A folder with no saved info starts with both UidlValidity and UidNext at 1.
        /// </summary>
        public int UidlValidity { get; set; } = 1;
        public int UidNext { get; set; } = 1;
        public DateTime LastUpdated { get; set; } = DateTime.Now;

        /// <summary>
        /// Will attempt to load the folder info from the specified file path. If the file does not exist it will return default folder info.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns>The FolderInfo object</returns>
        public static FolderInfo Load(string fileName)
        {
            // A missing file is not an error: defaults are returned and nothing is written until
            // Save is called.
            if (File.Exists(fileName))
            {
                string json = File.ReadAllText(fileName);
                return JsonSerializer.Deserialize<FolderInfo>(json)!;
            }
            else return new FolderInfo();
        }

        /// <summary>
        /// Saves the object as json to the specified file path.
        /// </summary>
        /// <param name="fileName"></param>
        public void Save(string fileName)
        {
            // Stamped with local time before serializing, so the file always records when it was
            // last saved.
            LastUpdated = DateTime.Now;
            string json = JsonSerializer.Serialize(this);
            File.WriteAllText(fileName, json);
        }
    }
}
