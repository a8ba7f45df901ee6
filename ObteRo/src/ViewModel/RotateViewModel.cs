/*
 * Tracks whether a rotate session is running and forwards the chosen axis to RotateHandler. Run
 * raises the Revit external event once per session, and the handler's SessionEnded event clears
 * the flag and hides the pane.
 */
using System.ComponentModel;
using Autodesk.Revit.UI;
using ObteRo.Commands;
using ObteRo.DockablePanes;
using ObteRo.Services.Rotate;

namespace ObteRo.ViewModel
{
    public class RotateViewModel : INotifyPropertyChanged
    {
        private readonly ExternalEvent _externalEvent;
        private readonly RotateHandler _handler;
        private RoutePaneManager? _paneManager;
        public bool IsSessionActive { get; private set; }
        private RotateAxisKind _selectedAxis;
        public RotateAxisKind SelectedAxis
        {
            get => _selectedAxis;
            set
            {
                if (_selectedAxis == value) return;
                _selectedAxis = value;
                _handler.SelectedAxis = value;
                OnPropertyChanged(nameof(SelectedAxis));
            }
        }

        public RotateViewModel()
        {
            // The handler starts with the field's value, the enum default, so both agree before
            // any change.
            _handler = new RotateHandler
            {
                SelectedAxis = _selectedAxis
            };
            
            _externalEvent = ExternalEvent.Create(_handler);
            // Subscribed once for the lifetime of the view model; this is the only place
            // IsSessionActive goes back to false.
            _handler.SessionEnded += OnHandlerSessionEnded;
        }

        public void Run(RoutePaneManager paneMgr)
        {
            // Stored even when a session is already active, so the end handler hides the most
            // recently given pane.
            _paneManager = paneMgr;

            // すでにセッション中なら何もしない（ペインも再走させない方針）
            if (IsSessionActive) return;

            // セッション開始
            IsSessionActive = true;

            // ExternalEvent 経由で Revit API を使用するコマンドを実行
            _externalEvent.Raise();
        }

        private void OnHandlerSessionEnded()
        {
            // セッション終了
            IsSessionActive = false;

            // ペインはセッション終了時に閉じる
            _paneManager?.Hide();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
