/*
 * Wraps a settings-file record for the UI and exposes its source program and a delete command. The
 * command gathers every file that shares the record's base name and lists their names in a Yes/No
 * message box. On Yes it deletes the files one by one.
 */
using Branelor.DataInterface;
using DataManagerMain.Persistence;
using DataManagerMain.MVVM;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System.IO;
using DataManagerMain;
using System;

namespace DataManagerMain
{
    public class DataManagerSettingsFileInfoViewModel : SettingsFileInfoViewModel
    {
        public ICommand CmdDeleteFile { get; set; }

        public FileSource.Type FileSourceProgram
        {
            get { return SettingsFileInfo.FileSourceProgram; }
        }

        public DataManagerSettingsFileInfoViewModel(DataManagerSettingsFileInfo info) : base(info)
        {
            // CanDeleteFile returns true, so the command is always enabled.
            CmdDeleteFile = new ActionCommand(DeleteSettingsFile, CanDeleteFile);
        }

        //************************OPERTIONS/FUNCTIONS**********************************
        public List<String> GetAllFilesBelongingToBaseName()
        {
            return SettingsFileInfo.GetAllFilesBelongingToBaseName();
        }

        //************************COMMANDS**********************************
        private bool CanDeleteFile(object obj) { return true; }
        private void DeleteSettingsFile(object obj) 
        {
            List<string> fileList = GetAllFilesBelongingToBaseName();
            string files = string.Empty;
            foreach (var file in fileList)
            {
                files += Path.GetFileName(file);
                files += "\n";
            }
            // The prompt shows only file names, one per line. Deletion uses the full paths from
            // the same list.
            var result = MessageBox.Show(string.Format("Do you want to delete the following files?\n\n{0}", files),
                                             "Delete Files",
                                             MessageBoxButton.YesNo);

            if (result == MessageBoxResult.Yes)
            {
                foreach (var file in fileList)
                {
                    // An exception on one file is caught so the loop goes on with the other files.
                    // A file that fails stays in place and no message is shown.
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
                        //Most likely file in use.
                    }
                }
            }            
        }        
    }
}
