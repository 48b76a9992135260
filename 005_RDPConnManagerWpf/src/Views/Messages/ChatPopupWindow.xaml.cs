using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Views.Messages
{
    /// <summary>
    /// One chat as a small popup window: a header and the shared thread + compose.
    /// </summary>
    public partial class ChatPopupWindow : Window
    {
        /// <summary>One popup's natural footprint &#x2014; its width and full dock height.</summary>
        public const double PopupWidth = 352, PopupHeight = 478;

        /// <summary>A minimised popup's whole dock height.</summary>
        public const double MinimizedHeight = 64;

        private readonly ChatPopupViewModel _vm;
        private bool _fadedOut, _fading;

        public ChatPopupWindow(IMessagingApi api, string myId, string withId, DirectoryEntry? person, Action changed, Action<string> openFull)
        {
            InitializeComponent();
            _vm = ViewBinding.Bind(this, new ChatPopupViewModel(api, myId, withId, person, changed, openFull));
            Activated += OnActivated;
            Loaded += OnLoaded;
            Closing += OnClosing;
            _vm.PropertyChanged += OnVmPropertyChanged;
        }

        public ChatPopupViewModel ViewModel => _vm;
        public string UserId => _vm.UserId;

        /// <summary>The dock height this popup claims &#x2014; full or minimised.</summary>
        public double DockHeight => _vm.IsMinimized ? MinimizedHeight : PopupHeight;

        /// <summary>Raised when the popup is minimised or restored.</summary>
        public event Action? LayoutChanged;

        private void OnActivated(object? sender, EventArgs e)
        {
            // Focus the compose box only when activated by keyboard or code: 0x8000 means the left
            // button is down, so a click keeps its own focus target.
            if (!_vm.IsMinimized && (GetAsyncKeyState(VK_LBUTTON) & 0x8000) == 0)
                ThreadView.FocusCompose();
        }

        /// <summary>Pop in: play the entrance animation.</summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 16 is the entrance offset passed to Motion, twice the image window's 8.
            if (Content is FrameworkElement root) Controls.Motion.PlayEntrance(root, 16);
        }

        /// <summary>After the fade-out, let the window actually go away &#x2014; only once.</summary>
        private void FinishFadeOut()
        {
            // Close can re-enter through Closing, so the flag lets the window close just once.
            if (_fadedOut) return;
            _fadedOut = true;
            Close();
        }

        private void OnFadeOutCompleted(object? sender, EventArgs e) => FinishFadeOut();

        /// <summary>The first close fades the popup out instead; the close that follows the fade goes through.</summary>
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            if (_fadedOut || e.Cancel) return;
            e.Cancel = true;
            if (_fading) return;
            _fading = true;
            ((System.Windows.Media.Animation.Storyboard)FindResource("FadeOut")).Begin(this);
        }

        private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a change in minimised state alters DockHeight, so only that raises
            // LayoutChanged for the dock.
            if (e.PropertyName == nameof(_vm.IsMinimized))
                LayoutChanged?.Invoke();
        }

        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
        private const int VK_LBUTTON = 0x01;
    }
}
