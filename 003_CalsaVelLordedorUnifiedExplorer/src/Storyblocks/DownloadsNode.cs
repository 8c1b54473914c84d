/*
 * Provides the integration's downloads folder, with Video and Audio subfolders under the
 * configured content directory, and the command that changes that directory. Changing the
 * directory asks for a folder, checks its length and that it can be created, stores the new path
 * in the config, and then either offers to move the existing Video, Audio and previews content or
 * deletes the old subfolders when they are empty. Moving uses a plain file move on the same drive
 * and copy-plus-delete across drives, and it clears a source folder only when every file in it was
 * moved. Populate creates the subfolders on demand, so they exist whenever they are shown.
 */
using CalsaVel.MediaSoftware.FileExplorer;
using CalsaVel.Lordedor.FileSystem;
using CalsaVel.Lordedor.UnifiedExplorer.ExplorerItemImpls;
using CalsaVel.Lordedor.UnifiedExplorer.Localization;
using CalsaVel.Lordedor.LordedorControls;
using CalsaVel.Lordedor.LordedorUtilities;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace CalsaVel.Lordedor.UnifiedExplorer.Storyblocks
{
    public class DownloadsNode : IExplorerItemImpl, INotifyChildrenChanged
    {
        #region Properties

        private StoryblocksIntegrationConfig _config;
        public event EventHandler ChildrenChanged;
        private Icon _icon;
        /// <summary>
        /// Resolved from the config's resource dictionary on first access rather than at
        /// construction; a missing entry, or one that is not a DataTemplate, gives null.
        /// </summary>
        private Lazy<DataTemplate> _buttons;
        private DownloadsNodeContextMenu _contextMenu;
        #endregion


        public DownloadsNode(StoryblocksIntegrationConfig config)
        {
            _config = config;
            _icon = Icons.Request(IconType.Downloads);
            _buttons = new Lazy<DataTemplate>(() => _config.ResourceDictionary["DownloadNodesButtons"] as DataTemplate);

            _contextMenu = new DownloadsNodeContextMenu();
            // The command ignores its parameter and always runs the directory change flow.
            ChangeContentDirectoryCommand = new GenericCommand((p) => OnChangeContentDirectory());
        }

        /// <summary>
        /// Compares absolute paths case-insensitively after trailing backslashes are removed, so
        /// C:\Media\ and c:\media count as equal; relative paths are resolved against the current
        /// directory.
        /// </summary>
        private bool PathsEquals(string path1, string path2)
            => string.Compare(Path.GetFullPath(path1).TrimEnd('\\'), Path.GetFullPath(path2).TrimEnd('\\'), StringComparison.InvariantCultureIgnoreCase) == 0;

        public GenericCommand ChangeContentDirectoryCommand { get; private set; }

        private const int MaxPathLengthForContentDir = 150; // make sure other processes can use the projects on the specified content location

        private void OnChangeContentDirectory()
        {
            FolderBrowserDialog folderBrowserDlg = new FolderBrowserDialog();
            folderBrowserDlg.ShowNewFolderButton = true;

            var previousPath = _config.LordedorContentDir;
            // Opens the browser at the current directory, so the user starts from where content
            // lives now.
            folderBrowserDlg.SelectedPath = previousPath;

            if (folderBrowserDlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return; // cancelled

            if (PathsEquals(previousPath, folderBrowserDlg.SelectedPath))
                return; // nothing to do

            var newPath = folderBrowserDlg.SelectedPath;
            // Only the chosen path's own length is checked: a 151-character folder is rejected,
            // and the limit of 150 is inserted into the message.
            if (newPath.Length > MaxPathLengthForContentDir)
            {
                OpenInfoDialog(Localization.Storyblocks.MoveContentDialogTitle, String.Format(Localization.Storyblocks.MoveContentDialogMaxPathLengthError, MaxPathLengthForContentDir));
                return;
            }

            try
            {
                // The directory is created before the config changes, so a path that cannot be
                // created leaves the old setting in place.
                Directory.CreateDirectory(newPath);
                _config.LordedorContentDir = newPath;
            }
            catch (Exception)
            {
                OpenInfoDialog(Localization.Storyblocks.MoveContentDialogTitle, Localization.Storyblocks.MoveContentDialogCreationError);
                return;
            }

            // The config already points at the new path here, so declining the move leaves
            // existing downloads in the old location while new ones go to the new one.
            if (ContainsContent(previousPath))
            {
                // Yes/no dialog; only a confirmed answer moves the content.
                if (OpenInfoDialog(Localization.Storyblocks.MoveContentDialogTitle, Localization.Storyblocks.MoveContentDialogDescription, true, true))
                {
                    MoveContent(previousPath, newPath);
                }
            }
            else
            {
                // delete empty dirs - otherwise there remain empty directories, when a
                // directory is configured, the user downloaded nothing into it and sets a new dir to use for downloads
                foreach (var dir in new string[] { "Video", "Audio", "previews" })
                {
                    if (System.IO.Directory.Exists(previousPath + '\\' + dir))
                        System.IO.Directory.Delete(previousPath + '\\' + dir, true /* recursive deletion of only a possibly existing sub folder tree*/);
                }
            }
            // Raised after every completed change, whether content moved or not, so listeners pick
            // up children that now come from the new path.
            ChildrenChanged?.Invoke(this, EventArgs.Empty);
        }
         
        /// <summary>
        /// Returns true unless the dialog marks itself cancelled. WasCancelled is reset first, so a
        /// value left from an earlier use cannot leak into this result. For plain information
        /// messages the caller ignores the return value.
        /// </summary>
        private bool OpenInfoDialog(string title, string desc, bool showCancel = false, bool yesOrNo = false) {
            var infoDialog = new InformationDialog(_config.Lordedor, showCancel, yesOrNo);
            infoDialog.m_dlgArgs.WasCancelled = false;
            infoDialog.m_dlgArgs.Title = title;
            infoDialog.m_dlgArgs.Description = desc;
            infoDialog.SetupDialogStrings();
            infoDialog.ShowDialog();
            return !infoDialog.m_dlgArgs.WasCancelled;
        }


        /// <summary>
        /// True when any of the three managed subfolders exists and has at least one entry; an
        /// empty nested folder counts as content, and other folders in the directory are ignored.
        /// </summary>
        private bool ContainsContent(string dir)
            => new string[] { "Video", "Audio", "previews" }.Select(d => new DirectoryInfo(dir + '\\' + d)).Any(dirInfo => dirInfo.Exists && dirInfo.EnumerateFileSystemInfos().Any());

        /// <summary>
        /// Renames the file into the target under a free name, so an existing file is never
        /// overwritten: clip.wav becomes clip_1.wav if clip.wav is already there. An IOException
        /// returns false and leaves the source where it is.
        /// </summary>
        private bool MoveFileByMove(string sourceFileName, string targetDir)
        {
            string targetFileName = FileDownloader.GetNextFreeFilename(Path.Combine(targetDir, Path.GetFileName(sourceFileName)));
            try
            {
                System.IO.File.Move(sourceFileName, targetFileName);
                return true;
            }
            catch (IOException) { }


            return false;
        }

        /// <summary>
        /// Cross-drive variant: it copies to a free name and deletes the source only after the copy
        /// succeeded; an IOException from either step returns false, so a failed delete leaves both
        /// copies in place.
        /// </summary>
        private bool MoveFileByCopyAndDelete(string sourceFileName, string targetDir)
        {
            string targetFileName = FileDownloader.GetNextFreeFilename(Path.Combine(targetDir, Path.GetFileName(sourceFileName)));
            try
            {
                System.IO.File.Copy(sourceFileName, targetFileName);
                System.IO.File.Delete(sourceFileName);
                return true;
            }
            catch (IOException) { }

            return false;
        }

        /// <summary>
        /// Moves a folder tree file by file, recursing into subfolders, and returns whether every
        /// file was moved; a missing source counts as success.
        /// </summary>
        private bool MoveContentImpl(string sourceDir, string targetDir, Func<string, string, bool> moveFileImpl)
        {
            if (!System.IO.Directory.Exists(sourceDir))
                return true;

            bool allFilesMoved = true;
            System.IO.Directory.CreateDirectory(targetDir);
            foreach (string fileName in System.IO.Directory.GetFiles(sourceDir))
            {
                // The non-short-circuit &= still tries every remaining file after a failure, so as
                // much as possible is moved.
                allFilesMoved &= moveFileImpl(fileName, targetDir);
            }
            foreach (var subDir in System.IO.Directory.GetDirectories(sourceDir))
            {
                string subTargetDir = Path.Combine(targetDir, Path.GetFileName(subDir));
                // Subfolders are mirrored under the target by name, so source Video\a becomes
                // target Video\a.
                allFilesMoved &= MoveContentImpl(subDir, subTargetDir, moveFileImpl);
            }

            // make sure no files remain at the old location. this also deletes the now empty eventually
            // remaining target dirs that contain no files at all (the ones with files were deleted by MoveFileBy*, as the MoveFileImpl completed successful
            if (allFilesMoved && System.IO.Directory.Exists(sourceDir))
                System.IO.Directory.Delete(sourceDir, true);

            return allFilesMoved;
        }

        private void MoveContent(string sourceDir, string targetDir)
        {
            // move in this instance could be a Move command (the fast "same drive" case) or
            // a combination of Copy and Delete (if files need to get moved to another drive, where Move fails
            // due to copying between drives being disallowed)

            // check describes file system to which we need to move (targetDir describes target device)
            Func<string, string, bool> moveFileImpl;
            try
            {
                System.IO.DriveInfo sourceDriveInfo = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(sourceDir));
                System.IO.DriveInfo targetDriveInfo = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(targetDir));

                // Drive roots are compared by name: C:\ and D:\ select copy-and-delete, while two
                // folders on C:\ use a plain move.
                moveFileImpl = targetDriveInfo.Name == sourceDriveInfo.Name ? MoveFileByMove : (Func<string, string, bool>)MoveFileByCopyAndDelete;
            }
            catch (ArgumentException)
            {
                // Roots that are not drive letters, such as network shares, use copy-and-delete.
                moveFileImpl = MoveFileByCopyAndDelete;
            }

            // Only the three managed subfolders are moved; anything else in the old directory
            // stays there.
            foreach (var dir in new string[] { "Video", "Audio", "previews" })
            {
                MoveContentImpl(sourceDir + '\\' + dir, targetDir + '\\' + dir, moveFileImpl);
            }
        }

        #region IExplorerItemImpl
        string IExplorerItemImpl.PathPartName => Localization.Storyblocks.DownloadsNodeTitle;
        string IExplorerItemImpl.DisplayName => Localization.Storyblocks.DownloadsNodeTitle;
        ExplorerUserControl.FileType IExplorerItemImpl.FileType => ExplorerUserControl.FileType.Folder;
        string IExplorerItemImpl.TypeName => "Downloads";
        bool IExplorerItemImpl.IsRenamable => false;
        bool IExplorerItemImpl.IsDeletable => false;
        bool IExplorerItemImpl.CanCreate => false;

        DateTime IExplorerItemImpl.Date => DateTime.Now;
        long IExplorerItemImpl.FileSize => -1;
        string IExplorerItemImpl.FileFormat => "";
        string IExplorerItemImpl.Location => "";
        CalsaVel.MediaSoftware.MediaInfo.MediaInfo IExplorerItemImpl.RequestMediaInfo() => null;
        IExplorerItemIcon IExplorerItemImpl.ItemIcon => _icon;
        bool IExplorerItemImpl.IsFavorite => false;
        System.Windows.Controls.ContextMenu IExplorerItemImpl.Menu => _contextMenu;
        System.Windows.DataTemplate IExplorerItemImpl.Buttons => _buttons.Value;

        void IExplorerItemImpl.Rename(string value)
        {
        }

        void IExplorerItemImpl.Populate(ExplorerItem item, Action<ExplorerItem> append)
        {
            // Builds the two fixed children; each call creates its subfolder on disk if needed and
            // wraps it as a file system node with its own icon.
            append(new ExplorerItem(new ExplorerItemImpls.FileSystemNode(_config.FileIconsLoader, CreateDownloadNode("Video", Localization.Storyblocks.VideoNodeTitle), Icons.Request(IconType.DownloadsVideo)), item));
            append(new ExplorerItem(new ExplorerItemImpls.FileSystemNode(_config.FileIconsLoader, CreateDownloadNode("Audio", Localization.Storyblocks.AudioNodeTitle), Icons.Request(IconType.DownloadsAudio)), item));
        }

        void IExplorerItemImpl.EnqueueEnumeration(Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Refresh()
        {
        }

        void IExplorerItemImpl.Delete(Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Create(string name, Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Move(IExplorerItemImpl source, Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Copy(IExplorerItemImpl source, Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Synchronize(Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Properties(Action onFinished)
        {
            onFinished();
        }

        void IExplorerItemImpl.Upload(Action onFinished)
        {
            onFinished();
        }

        /// <summary>
        /// Returns true for any DownloadsNode, not only for this instance.
        /// </summary>
        bool IExplorerItemImpl.Represents(object item)
        {
            return item is DownloadsNode;
        }

        object IExplorerItemImpl.RawData => this;
        #endregion IExplorerItemImpl

        private CalsaVel.MediaSoftware.FileExplorer.FileSystemNode CreateDownloadNode(string subDir, string displayName)
        {
            // Built by plain concatenation with a backslash, so a content directory of D:\Stock
            // gives D:\Stock\Video.
            string serverRoot = _config.LordedorContentDir + '\\' + subDir;
            System.IO.Directory.CreateDirectory(serverRoot);

            DirectoryInfo serverInfo = new DirectoryInfo(serverRoot);

            // The node's name is the last path segment (Video or Audio), while the name shown to
            // the user is the localized title.
            var fileSystemNode = new MediaSoftware.FileExplorer.FileSystemNode(Path.GetFileName(serverRoot));
            fileSystemNode.DisplayName = displayName;
            fileSystemNode.FullPath = serverInfo.FullName;
            fileSystemNode.IsStorage = true;
            fileSystemNode.HasStorage = true;
            fileSystemNode.SpecialType = MediaSoftware.FileExplorer.FileSystemNodeType.SharedStorage;
            fileSystemNode.ModifiedDate = serverInfo.LastWriteTime;
            fileSystemNode.NoDelete = true;
            fileSystemNode.NoRename = true;
            fileSystemNode.System = _config.FileSystem;
            return fileSystemNode;
        }
    }
}
