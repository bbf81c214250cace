namespace taldalio.utils
{
	public static class FileUtils
	{
		/// <summary>
		/// Deletes a folder with all its files and subfolders. A missing folder is left as it is.
		/// </summary>
		public static void WipeFolder(string folder)
		{
			if (Directory.Exists(folder))
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
