/*
 * Runs the connector-rotation handler through a Revit external event and tracks whether a rotation
 * session is active. The event is raised at most once until the handler reports that the session
 * ended, and that report also hides the pane. The chosen angle is pushed into the handler each
 * time it changes.
 */
using System.ComponentModel;
using Autodesk.Revit.UI;
using ObteRo.Commands;
using ObteRo.DockablePanes;
using ObteRo.Services.Rotate;

namespace ObteRo.ViewModel;

public class ConnectorRotateViewModel : INotifyPropertyChanged
{
    private readonly ExternalEvent _externalEvent;
    private readonly ConnectorRotateHandler _handler;
    private RoutePaneManager _paneManager;

    private RotateAngleKind _selectedAngle;

    public bool IsSessionActive { get; private set; }

    public RotateAngleKind SelectedAngle
    {
        get => _selectedAngle;
        set
        {
            if (_selectedAngle == value)
            {
                return;
            }

            _selectedAngle = value;
            // The handler's own copy is updated immediately, so the handler always holds the
            // latest angle.
            _handler.SelectedAngle = value;
            OnPropertyChanged(nameof(SelectedAngle));
        }
    }

    public ConnectorRotateViewModel()
    {
        _handler = new ConnectorRotateHandler
        {
            SelectedAngle = _selectedAngle
        };

        _externalEvent = ExternalEvent.Create(_handler);
        _handler.SessionEnded += OnHandlerSessionEnded;
    }

    public void Run(RoutePaneManager paneMgr)
    {
        _paneManager = paneMgr;

        // A repeat Run during an active session only replaces the pane manager that will be hidden
        // when the session ends.
        if (IsSessionActive)
        {
            return;
        }

        IsSessionActive = true;
        _externalEvent.Raise();
    }

    private void OnHandlerSessionEnded()
    {
        IsSessionActive = false;
        _paneManager?.Hide();
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
