/*
 * Wraps disk nodes from the file explorer library as explorer items. At construction,
 * FileSystemNode decides from whether its node is a shortcut, file or folder which shared context
 * menu and which button template it shows; its other properties read straight through to the node.
 * Children come in two steps: EnqueueEnumeration gets the node's children loaded, then Populate
 * wraps each enumerated child in a new FileSystemNode. Populate and Refresh lock the wrapped node
 * so listing and clearing never overlap, while rename, recycle, move and copy act on disk.
 * FileSystemRoot wraps the root the same way, with a fixed title and no rename or delete.
 */
using System;
using System.IO;
using System.Windows.Controls;
using CalsaVel.MediaSoftware.FileExplorer;
using CalsaVel.MediaSoftware.MediaInfo;
using ExplorerUserControl;
using System.Windows;

namespace CalsaVel.Lordedor.UnifiedExplorer.ExplorerItemImpls
{
    public class FileSystemNode : IExplorerItemImpl
    {
        FileIconsLoader m_iconLoader;
        CalsaVel.MediaSoftware.FileExplorer.FileSystemNode m_fsNode;

        IExplorerItemIcon m_explorerItemIcon;
        
        /// <summary>
        /// Uses the FileType mapping below, so drives and special folders do not count as files.
        /// </summary>
        public bool IsFile => ((IExplorerItemImpl)this).FileType == FileType.File;

        /// <summary>
        /// A shortcut is recognised by its extension alone, compared in lower case so that
        /// "Clip.LNK" matches; the target is not checked here, and any exception from the path
        /// helpers yields false.
        /// </summary>
        public bool IsLink()
        {
            try
            {
                if (!String.IsNullOrEmpty(m_fsNode.FullPath))
                {
                    var ext = System.IO.Path.GetExtension(m_fsNode.FullPath).ToLower();
                    if (ext == ".lnk")
                    {
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// The resource lookup is deferred until Buttons is first read; every branch of Initialize
        /// assigns this field, so it is never null when read.
        /// </summary>
        Lazy<DataTemplate> m_Buttons;

        ContextMenu m_Menu = null;
        /// <summary>
        /// Static, so every node shares one file menu instance and one folder menu instance instead
        /// of building one per item.
        /// </summary>
        private static ContextMenu S_FileMenu = new FileContextMenu();
        private static ContextMenu S_FolderMenu = new FolderContextMenu();
        private void Initialize()
        {
            // Shortcuts take their buttons from the resolved target: a folder target gets folder
            // buttons and anything else gets file buttons, while the menu is the file menu either
            // way.
            if (IsLink())
            {
                try
                {
                    var resoleved_path = LinkHelper.ResolveShortcut(m_fsNode.FullPath);

                    var attr = System.IO.File.GetAttributes(resoleved_path);
                    if ((attr & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                    {
                        this.m_Buttons = new Lazy<DataTemplate>(() => { return ExplorerUserControl.Windows.Explorer.Resources["FolderButtons"] as DataTemplate; });
                    }
                    else
                    {
                        this.m_Buttons = new Lazy<DataTemplate>(() => { return ExplorerUserControl.Windows.Explorer.Resources["FileButtons"] as DataTemplate; });
                    }
                    this.m_Menu = S_FileMenu;
                }
                catch
                {
                    // Reached when resolving the shortcut or reading the target's attributes
                    // throws, for example when the target is gone; folder buttons are used and
                    // m_Menu stays null.
                    this.m_Buttons = new Lazy<DataTemplate>(() => { return ExplorerUserControl.Windows.Explorer.Resources["FolderButtons"] as DataTemplate; });
                }
            }
            else
            {
                // Plain items follow FileType: only File gets the file menu and buttons, and
                // drives and folders get the folder ones.
                if (IsFile)
                {
                    this.m_Menu = S_FileMenu;
                    this.m_Buttons = new Lazy<DataTemplate>(() => { return ExplorerUserControl.Windows.Explorer.Resources["FileButtons"] as DataTemplate; });
                }
                else
                {
                    this.m_Menu = S_FolderMenu;
                    this.m_Buttons = new Lazy<DataTemplate>(() => { return ExplorerUserControl.Windows.Explorer.Resources["FolderButtons"] as DataTemplate; });
                }
            }
        }

        public FileSystemNode(FileIconsLoader iconLoader, CalsaVel.MediaSoftware.FileExplorer.FileSystemNode fsNode, IExplorerItemIcon? customIcon = null)
        {
            m_iconLoader = iconLoader;
            m_fsNode = fsNode;

            // A supplied icon replaces the default one built from the icon loader and node.
            m_explorerItemIcon = customIcon ?? new ExplorerItemIcon(m_iconLoader, fsNode);

            // Must run after m_fsNode is set, since IsLink and IsFile both read it.
            Initialize();
        }

        /// <summary>
        /// Treats a file as locked when it cannot be opened for read and write with no sharing.
        /// Empty paths, missing files and directories (File.Exists is false for them) count as
        /// unlocked. Every other failure, including a missing permission or a read-only file,
        /// counts as locked.
        /// </summary>
        private bool IsFileLocked(string? filePath)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    return false;

                // Versuche, die Datei im exklusiven Lese-/Schreibmodus zu öffnen
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false; // Datei ist nicht gesperrt, konnte geöffnet werden
                }
            }
            catch (IOException)
            {
                return true; // Datei ist gesperrt
            }
            catch (UnauthorizedAccessException)
            {
                return true; // Keine Berechtigung, aber vermutlich gesperrt
            }
            catch (Exception)
            {
                return true; // Unbekannter Fehler
            }
        }

        string IExplorerItemImpl.PathPartName => m_fsNode.Name;
        string IExplorerItemImpl.DisplayName => m_fsNode.DisplayName;

        /// <summary>
        /// Only File and Drive map through; every other kind, such as favorites or recent, is
        /// reported as Folder.
        /// </summary>
        FileType IExplorerItemImpl.FileType
        {
            get
            {
                if (m_fsNode.SpecialType == FileSystemNodeType.File)
                {
                    return FileType.File;
                }
                else if (m_fsNode.SpecialType == FileSystemNodeType.Drive)
                {
                    return FileType.Drive;
                }
                else
                {
                    return FileType.Folder;
                }
            }
        }
        /// <summary>
        /// Drives are reported as "Folder" as well.
        /// </summary>
        string IExplorerItemImpl.TypeName => (((IExplorerItemImpl)this).FileType == FileType.File) ? "File" : "Folder";
        /// <summary>
        /// Re-evaluated on each read, which opens the file exclusively, so a file held open
        /// elsewhere cannot be renamed.
        /// </summary>
        bool IExplorerItemImpl.IsRenamable => m_fsNode.NoRename == false && IsFileLocked(((IExplorerItemImpl)this).Location) == false;
        bool IExplorerItemImpl.IsDeletable => m_fsNode.NoDelete == false;
        bool IExplorerItemImpl.CanCreate => false;
        DateTime IExplorerItemImpl.Date => m_fsNode.ModifiedDate;
        /// <summary>
        /// -1 marks drives and folders as having no size.
        /// </summary>
        long IExplorerItemImpl.FileSize => (((IExplorerItemImpl)this).FileType == FileType.File) ? m_fsNode.FileSize : (-1);
        string IExplorerItemImpl.FileFormat => m_fsNode.FileType;
        string IExplorerItemImpl.Location => m_fsNode.FullPath;
        /// <summary>
        /// Media info is read only for files; every other kind yields null.
        /// </summary>
        MediaInfo IExplorerItemImpl.RequestMediaInfo() => (((IExplorerItemImpl)this).FileType == FileType.File) ? MediaInfoCreator.Create(m_fsNode.FullPath) : null;
        IExplorerItemIcon IExplorerItemImpl.ItemIcon => m_explorerItemIcon;
        bool IExplorerItemImpl.IsFavorite => m_fsNode.SpecialType == FileSystemNodeType.Favorites;
        ContextMenu IExplorerItemImpl.Menu => m_Menu;
        DataTemplate IExplorerItemImpl.Buttons => m_Buttons.Value;

        void IExplorerItemImpl.Rename(string name)
        {
            m_fsNode.System.Rename(m_fsNode, name);
        }
        void IExplorerItemImpl.Populate(ExplorerItem item, Action<ExplorerItem> append)
        {
            // Locks the same object that Refresh locks while clearing, so the children are never
            // listed partway through a clear.
            lock (m_fsNode)
            {
                // Appends nothing until enumeration is done, so EnqueueEnumeration has to complete
                // before this lists anything.
                if (m_fsNode.HasChildren && m_fsNode.HasBeenEnumerated)
                {
                    foreach (var node in m_fsNode.Children)
                    {
                        // Each child gets a fresh adapter with the default icon and this item as
                        // its parent, and sorting is enabled on every child.
                        var explorerItem = new ExplorerItem(new FileSystemNode(m_iconLoader, node), item);

                        explorerItem.EnableSorting();

                        append(explorerItem);
                    }
                }
            }
        }
        void IExplorerItemImpl.EnqueueEnumeration(Action onFinished)
        {
            // An unenumerated node queues enumeration work and reports through that work's
            // callback; an already enumerated node calls onFinished straight away on the caller's
            // thread.
            if (!m_fsNode.HasBeenEnumerated)
            {
                CalsaVel.MediaSoftware.FileExplorer.EnumerationWork.AddWorkItem(m_fsNode, (fsNode) =>
                {
                    onFinished();
                });
            }
            else
            {
                onFinished();
            }
        }
        void IExplorerItemImpl.Refresh()
        {
            // Clearing happens under the lock so Populate cannot see a partly cleared list;
            // enumeration runs only after the lock is released.
            lock (m_fsNode)
            {
                m_fsNode.ClearForRefresh();
            }

            m_fsNode.System.Enumerate(m_fsNode);
        }

        void IExplorerItemImpl.Delete(Action onFinished)
        {
            // Non-deletable items are left alone, yet onFinished runs either way; deleted items go
            // to the recycle bin.
            if (((IExplorerItemImpl)this).IsDeletable)
            {
                CalsaVel.MediaSoftware.FileExplorer.Win32.MoveFileOrDirToRecycleBin(m_fsNode.FullPath);
            }
            onFinished();
        }

        void IExplorerItemImpl.Create(string name, Action onFinished)
        {
        }

        void IExplorerItemImpl.Move(IExplorerItemImpl source, Action onFinished)
        {
            try
            {
                var sourcePath = source.Location;
                // The target is this folder's path plus the source's name: moving "a.mp4" into
                // "C:\Media" gives "C:\Media\a.mp4".
                var dst_Path = ((IExplorerItemImpl)this).Location + @"\" + source.PathPartName;

                // The source's attributes decide between a directory move and a file move.
                var attr = System.IO.File.GetAttributes(sourcePath);

                if (attr.HasFlag(System.IO.FileAttributes.Directory))
                {
                    System.IO.Directory.Move(sourcePath, dst_Path);
                }
                else
                {
                    System.IO.File.Move(sourcePath, dst_Path);
                }
            }
            catch (Exception ex)
            {
                ExplorerActions.ShowError(ex.Message);
            }

            // Any exception, such as an existing target, is shown to the user and onFinished still runs.
            onFinished();
        }

        void IExplorerItemImpl.Copy(IExplorerItemImpl source, Action onFinished)
        {
            try
            {
                var sourcePath = source.Location;
                var dst_Path = ((IExplorerItemImpl)this).Location + @"\" + source.PathPartName;

                var attr = System.IO.File.GetAttributes(sourcePath);

                if (attr.HasFlag(System.IO.FileAttributes.Directory))
                {
                    ExplorerActions.CopyDirectory(sourcePath, dst_Path, true);
                }
                else
                {
                    // File.Copy is called without overwrite, so an existing target throws, the
                    // exception is shown to the user and the target stays as it was.
                    System.IO.File.Copy(sourcePath, dst_Path);
                }
            }
            catch (Exception ex)
            {
                ExplorerActions.ShowError(ex.Message);
            }

            onFinished();
        }

        void IExplorerItemImpl.Synchronize(Action onFinished)
        {
            // Synchronize, Properties and Upload have no disk action here and complete at once.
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
        
        bool IExplorerItemImpl.Represents(object item)
        {
            // Matches by reference to the wrapped node, not by path, so a different node for the
            // same path is not represented.
            return ReferenceEquals(item, m_fsNode);
        }

        object IExplorerItemImpl.RawData => m_fsNode;
    }

    /// <summary>
    /// Adapts the root node: it shows a fixed localized title, is always a folder, can never be
    /// renamed or deleted, and uses the shared folder menu and folder buttons.
    /// </summary>
    public class FileSystemRoot : IExplorerItemImpl
    {
        FileIconsLoader m_iconLoader;
        CalsaVel.MediaSoftware.FileExplorer.FileSystemNode m_fsNode;

        ExplorerItemIcon m_explorerItemIcon;

        Lazy<DataTemplate> m_Buttons;

        void Initialize()
        {
            this.m_Buttons = new Lazy<DataTemplate>(() => { return ExplorerUserControl.Windows.Explorer.Resources["FolderButtons"] as DataTemplate; });
        }

        static ContextMenu S_Menu = new FolderContextMenu();
        /// <summary>
        /// Convenience overload that wraps the file system's RootNode.
        /// </summary>
        public FileSystemRoot(FileIconsLoader iconLoader, MediaSoftware.FileExplorer.FileSystem fileSystem) : this(iconLoader, fileSystem.RootNode)
        { }

        public FileSystemRoot(FileIconsLoader iconLoader, CalsaVel.MediaSoftware.FileExplorer.FileSystemNode rootNode)
        {
            m_iconLoader = iconLoader;
            m_fsNode = rootNode;

            m_explorerItemIcon = new ExplorerItemIcon(m_iconLoader, m_fsNode);
            Initialize();
        }

        string IExplorerItemImpl.PathPartName => m_fsNode.Name;
        /// <summary>
        /// Shows a localized title instead of the node's name; PathPartName still uses the node
        /// name.
        /// </summary>
        string IExplorerItemImpl.DisplayName => Lordedor.LRZ("UnifiedExplorer.Title.Explorer");
        FileType IExplorerItemImpl.FileType => FileType.Folder;
        string IExplorerItemImpl.TypeName => "Explorer";
        bool IExplorerItemImpl.IsRenamable => false;
        bool IExplorerItemImpl.IsDeletable => false;
        bool IExplorerItemImpl.CanCreate => false;
        DateTime IExplorerItemImpl.Date => m_fsNode.ModifiedDate;
        long IExplorerItemImpl.FileSize => -1;
        string IExplorerItemImpl.FileFormat => m_fsNode.FileType;
        string IExplorerItemImpl.Location => m_fsNode.FullPath;
        MediaInfo IExplorerItemImpl.RequestMediaInfo() => null;
        IExplorerItemIcon IExplorerItemImpl.ItemIcon => m_explorerItemIcon;
        bool IExplorerItemImpl.IsFavorite => m_fsNode.SpecialType == FileSystemNodeType.Favorites;
        ContextMenu IExplorerItemImpl.Menu => S_Menu;
        DataTemplate IExplorerItemImpl.Buttons => m_Buttons.Value;
        
        void IExplorerItemImpl.Rename(string name)
        {
            
        }

        void IExplorerItemImpl.Populate(ExplorerItem item, Action<ExplorerItem> append)
        {
            lock (m_fsNode)
            {
                if (m_fsNode.HasChildren && m_fsNode.HasBeenEnumerated)
                {
                    foreach (var node in m_fsNode.Children)
                    {
                        var explorerItem = new ExplorerItem(new FileSystemNode(m_iconLoader, node), item);

                        // Children of kind Recent keep the order the node supplies; all other
                        // children get sorting.
                        if (node.SpecialType != FileSystemNodeType.Recent)
                        {
                            explorerItem.EnableSorting();
                        }

                        append(explorerItem);
                    }
                }
            }
        }
        void IExplorerItemImpl.EnqueueEnumeration(Action onFinished)
        {
            if (!m_fsNode.HasBeenEnumerated)
            {
                CalsaVel.MediaSoftware.FileExplorer.EnumerationWork.AddWorkItem(m_fsNode, (fsNode) =>
                {
                    onFinished();
                });
            }
            else
            {
                onFinished();
            }
        }
        void IExplorerItemImpl.Refresh()
        {
            lock (m_fsNode)
            {
                m_fsNode.ClearForRefresh();
            }

            m_fsNode.System.Enumerate(m_fsNode);
        }

        void IExplorerItemImpl.Delete(Action onFinished)
        {
            // The root cannot be deleted, but the callback still runs.
            onFinished();
        }

        void IExplorerItemImpl.Create(string name, Action onFinished)
        {
        }

        void IExplorerItemImpl.Move(IExplorerItemImpl source, Action onFinished)
        {
        }

        void IExplorerItemImpl.Copy(IExplorerItemImpl source, Action onFinished)
        {
            try
            {
                var sourcePath = source.Location;
                // Copying onto the root uses the same target-path rule and error reporting as
                // FileSystemNode.Copy.
                var dst_Path = ((IExplorerItemImpl)this).Location + @"\" + source.PathPartName;

                var attr = System.IO.File.GetAttributes(sourcePath);

                if (attr.HasFlag(System.IO.FileAttributes.Directory))
                {
                    ExplorerActions.CopyDirectory(sourcePath, dst_Path, true);
                }
                else
                {
                    System.IO.File.Copy(sourcePath, dst_Path);
                }
            }
            catch (Exception ex)
            {
                ExplorerActions.ShowError(ex.Message);
            }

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
        
        bool IExplorerItemImpl.Represents(object item)
        {
            return ReferenceEquals(item, m_fsNode);
        }

        object IExplorerItemImpl.RawData => m_fsNode;
    }
}
