// Stand-in for Revit's API, written from this project's callers (not from Autodesk's API): task dialogs.
// Host hooks: TaskDialog.Shown records every dialog shown; TaskDialog.Answers queues the results.
namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogResult { None, Ok, Cancel, Retry, Yes, No, Close, CommandLink1, CommandLink2, CommandLink3, CommandLink4 }
    public enum TaskDialogCommandLinkId { CommandLink1, CommandLink2, CommandLink3, CommandLink4 }
    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }

    /// <summary>
    /// A dialog that shows nothing: Show records it in <see cref="Shown"/> and answers with the next
    /// result queued in <see cref="Answers"/>; with none queued it answers as if its first button
    /// (the first common button, else the first command link, else Close) were pressed.
    /// </summary>
    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        /// <summary>Host side: every dialog shown, in order.</summary>
        public static List<TaskDialog> Shown { get; } = new();
        /// <summary>Host side: the results the next dialogs answer with.</summary>
        public static Queue<TaskDialogResult> Answers { get; } = new();

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string FooterText { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        /// <summary>The command links added, by id.</summary>
        public Dictionary<TaskDialogCommandLinkId, string> CommandLinks { get; } = new();
        /// <summary>The result this dialog answered with.</summary>
        public TaskDialogResult Result { get; private set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => CommandLinks[id] = mainContent;

        public TaskDialogResult Show()
        {
            Shown.Add(this);
            Result = Answers.Count > 0 ? Answers.Dequeue() : FirstButton();
            return Result;
        }

        private TaskDialogResult FirstButton()
        {
            foreach (var (button, result) in new[]
            {
                (TaskDialogCommonButtons.Ok, TaskDialogResult.Ok), (TaskDialogCommonButtons.Yes, TaskDialogResult.Yes),
                (TaskDialogCommonButtons.No, TaskDialogResult.No), (TaskDialogCommonButtons.Cancel, TaskDialogResult.Cancel),
                (TaskDialogCommonButtons.Retry, TaskDialogResult.Retry), (TaskDialogCommonButtons.Close, TaskDialogResult.Close),
            })
                if (CommonButtons.HasFlag(button) && button != TaskDialogCommonButtons.None) return result;
            return CommandLinks.Count > 0 ? TaskDialogResult.CommandLink1 + (int)CommandLinks.Keys.Min() : TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
    }
}
