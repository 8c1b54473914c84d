/*
 * Defines what a backing source supplies for an ExplorerItem: display and metadata properties,
 * optional media info, an icon, an optional menu and button template, and the item operations.
 * Operations take an onFinished callback. Populate appends child items once EnqueueEnumeration has
 * prepared them. Represents and RawData expose the wrapped source object, so other code can match
 * items against it.
 */
using System;
using System.Windows;
using ExplorerUserControl;
using CalsaVel.MediaSoftware.MediaInfo;
using CalsaVel.Lordedor.LordedorControls.Serializer;
using System.Windows.Controls;

namespace CalsaVel.Lordedor.UnifiedExplorer
{
    public interface IExplorerItemImpl
    {
        string PathPartName { get; }
        string DisplayName { get; }
        FileType FileType { get; }
        string TypeName { get; }
        bool IsRenamable { get; }
        bool IsDeletable { get; }
        bool CanCreate { get; }
        DateTime Date { get; }
        long FileSize { get; }
        string FileFormat { get; }
        string Location { get; }

        MediaInfo? RequestMediaInfo();
        
        IExplorerItemIcon ItemIcon { get; }
        
        bool IsFavorite { get; }
        ContextMenu? Menu { get; }
        DataTemplate? Buttons { get; }

        void Rename(string name);
        void Populate(ExplorerItem item, Action<ExplorerItem> append);
        void EnqueueEnumeration(Action onFinished);
        void Refresh();
        void Delete(Action onFinished);
        void Create(string name, Action onFinished);
        void Move(IExplorerItemImpl source, Action onFinished);
        void Copy(IExplorerItemImpl source, Action onFinished);
        void Synchronize(Action onFinished);
        void Upload(Action onFinished);
        void Properties(Action onFinished);
        bool Represents(Object item);

        Object RawData { get; }
    }
}
