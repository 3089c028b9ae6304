namespace BelraVex.ObmeRix.Analyzer.Core
{
	/// <summary>
	/// Информация по анализируемому файлу
	/// </summary>
	public class SourceFileInfo
	{
		#region .ctor
		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="currentProjectName">Проект, который используется в analysis Unit</param>
		/// <param name="filePath">Путь к анализруемому файлу</param>
		public SourceFileInfo(string currentProjectName, string filePath, string[] sourceFileBody, ApplicationSettings settings)
		{
			this.CurrentProjectName = currentProjectName;
			this.FilePath = filePath;
			SourceFileBody = sourceFileBody;
			Settings = settings;
		}
		#endregion .ctor

		#region Props

		public string CurrentProjectName { get; }

		private string[] SourceFileBody { get; }

		/// <summary>
		/// Получить строку по индексу
		/// </summary>
		/// <param name="index">Индекс</param>
		/// <returns>Строка кода</returns>
		public string this[int index] => SourceFileBody[index].TrimEnd();


		/// <summary>
		/// Количество строк в файле
		/// </summary>
		public int LinesCount => SourceFileBody.Length;
		
		public string FilePath { get; }

		public ApplicationSettings Settings { get; }
		#endregion Props
	}
}
