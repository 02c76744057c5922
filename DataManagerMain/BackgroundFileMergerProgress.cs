/*
 * Holds two file counts for reporting merge progress, a total and a current count. Both are set
 * once by the constructor and are read-only to callers.
 */
using Branelor.DataInterface;

namespace DataManagerMain
{
    public class BackgroundFileMergerProgress
    {
        public int TotalNumberOfFiles { get; private set; }
        public int CurrentNumberOfFiles { get; private set; }

        public BackgroundFileMergerProgress(int totalNumberOfFiles, int currentNumberOfFiles)
        {
            CurrentNumberOfFiles = currentNumberOfFiles;
            TotalNumberOfFiles = totalNumberOfFiles;
        }
    }
}
