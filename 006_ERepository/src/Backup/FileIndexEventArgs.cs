/*
 * Event data carrying the index of a file whose content stream was requested.
 */
namespace ERepository.Backup
{
	using System;

	internal class FileIndexEventArgs : EventArgs
	{
		public FileIndexEventArgs(int fileIndex)
		{
			FileIndex = fileIndex;
		}
		public int FileIndex { get; private set; }
	}
}
