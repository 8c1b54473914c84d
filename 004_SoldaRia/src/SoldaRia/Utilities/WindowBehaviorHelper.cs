using System;
using System.Windows;
using System.Windows.Input;

namespace SoldaRia.Utilities
{
    /// <summary>
    /// Manages common window behaviors like drag, minimize, and close operations
    /// Safe implementation that doesn't interfere with existing UI logic
    /// </summary>
    public static class WindowBehaviorHelper
    {
        /// <summary>
        /// Initializes header drag and minimize behaviors
        /// </summary>
        /// <param name="header">The header element to attach behaviors to</param>
        /// <param name="window">The window instance</param>
        public static void InitializeHeaderBehavior(System.Windows.Controls.Grid header, Window window)
        {
            if (header == null || window == null) return;

            header.MouseMove += (s, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    try
                    {
                        window.DragMove();
                    }
                    catch (InvalidOperationException)
                    {
                        // DragMove can fail in certain circumstances, safely ignore
                    }
                }
            };

            header.MouseLeftButtonDown += (s, e) =>
            {
                // Double-click to minimize
                if (e.ClickCount == 2)
                {
                    window.WindowState = WindowState.Minimized;
                }
            };
        }

        /// <summary>
        /// Configures window minimize behavior - hides to tray when minimized
        /// </summary>
        /// <param name="window">The window to configure</param>
        /// <param name="onMinimize">Action to execute when minimize is requested</param>
        public static void ConfigureMinimizeBehavior(Window window, Action? onMinimize)
        {
            if (window == null) return;

            window.StateChanged += (s, e) =>
            {
                if (window.WindowState == WindowState.Minimized)
                {
                    window.Hide();
                    onMinimize?.Invoke();
                }
                else if (window.WindowState == WindowState.Normal)
                {
                    // Ensure window is visible when restored
                    window.Show();
                }
            };
        }

        /// <summary>
        /// Configures window visibility behavior
        /// </summary>
        /// <param name="window">The window to configure</param>
        /// <param name="onVisibilityChanged">Action to execute when visibility changes</param>
        public static void ConfigureVisibilityBehavior(Window window, Action<bool>? onVisibilityChanged)
        {
            if (window == null) return;

            window.IsVisibleChanged += (s, e) =>
            {
                onVisibilityChanged?.Invoke(window.IsVisible);
            };
        }

        /// <summary>
        /// Shows the window if it's hidden or minimized
        /// </summary>
        /// <param name="window">The window to show</param>
        public static void ShowAndRestore(Window window)
        {
            if (window == null) return;

            window.Show();
            window.WindowState = WindowState.Normal;
            window.Activate();
        }
    }
}
