/*
 * Drives inserting a family chosen from a dockable pane into the Revit model. The constructor
 * reads a family catalogue from an embedded JSON resource and wires an ExternalEvent to an
 * InsertImageHandler. LoadDisplayFamilies then fills three bound lists for a tool, and a click or
 * Run raises the event so the handler does the work in Revit's API context. A single session flag
 * blocks further raises until the handler reports SessionEnded, which clears the flag and hides
 * the pane.
 */
using Autodesk.Revit.UI;
using ObteRo.DockablePanes;
using ObteRo.Models.InsertImage;
using ObteRo.Services.InsertImage;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ObteRo.ViewModel
{
    public class InsertImageViewModel : INotifyPropertyChanged
    {
        private readonly ExternalEvent _externalEvent;
        private readonly InsertImageHandler _handler;
        /// <summary>
        /// True from the moment the event is raised until the handler's SessionEnded fires; it
        /// stops a second Raise while an insertion session is still running.
        /// </summary>
        public bool IsSessionActive { get; private set; }

        // パネルを閉じるためにManagerへの参照を保持
        private RoutePaneManager _paneManager;

        // JSONデータを保持するルートオブジェクト
        private RootModel rootModel;

        /// <summary>
        /// These collections are never replaced, only cleared and refilled, so bindings to them
        /// stay attached when the tool changes.
        /// </summary>
        public ObservableCollection<FamilyItem> DisplayFamiliesEBD { get; } = new ObservableCollection<FamilyItem>();
        public ObservableCollection<FamilyItem> DisplayFamiliesSST { get; } = new ObservableCollection<FamilyItem>();
        public ObservableCollection<FamilyItem> DisplayFamiliesSHV { get; } = new ObservableCollection<FamilyItem>();

        public InsertImageViewModel()
        {
            // The catalogue loads first, so a missing resource throws here and no external event
            // is created.
            LoadJson();

            _handler = new InsertImageHandler();
            _externalEvent = ExternalEvent.Create(_handler);
            _handler.SessionEnded += OnHandlerSessionEnded;
        }

        /// <summary>
        /// ボタンクリック時に呼ばれるメソッド
        /// </summary>
        /// <param name="familyName">挿入するファミリー名</param>
        public void ExecuteInsertFamily(string familyName)
        {
            // Handlerに挿入したいファミリー名をセット
            _handler.SelectFamily = familyName;

            // The family name is set before this check, so a click during an active session only
            // changes the name held by the handler and does not raise again.
            if (IsSessionActive) return;

            IsSessionActive = true;
            _externalEvent.Raise(); // Handlerの Execute メソッドを実行させる
        }

        public void Run(RoutePaneManager paneMgr, string defaultFamilyName)
        {
            // The manager is stored even when a session is active, so the pane hidden at session
            // end is the one most recently passed in.
            _paneManager = paneMgr;

            if (IsSessionActive) return;

            ExecuteInsertFamily(defaultFamilyName);
        }

        private void OnHandlerSessionEnded()
        {
            IsSessionActive = false;
            _paneManager?.Hide();
        }

        private void LoadJson()
        {
            // アセンブリからリソースを取得
            var assembly = Assembly.GetExecutingAssembly();
            var resourceName = "ObteRo.Data.Settings.InsertImageFamilies.json";

            using (var stream = assembly.GetManifestResourceStream(resourceName)
                                 ?? throw new InvalidOperationException($"Resource not found: {resourceName}"))
            using (var reader = new StreamReader(stream))
            {
                string jsonContent = reader.ReadToEnd();

                // JSONオプション設定（プロパティ名の大文字小文字を無視）
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                };

                rootModel = JsonSerializer.Deserialize<RootModel>(jsonContent, options);
            }
        }

        public void LoadDisplayFamilies(string toolName)
        {
            DisplayFamiliesEBD.Clear();

            // Each list is cleared and refilled from the first group whose GroupName matches
            // toolName exactly and from its model group named EBD, SST or SHV. If toolName has no
            // group, or the group lacks one of these names, that list stays empty; for example, a
            // group holding only EBD leaves SST and SHV empty.
            var EBDdisplayFamilies = rootModel.Groups
            .FirstOrDefault(g => g.GroupName == toolName)?
            .ModelGroups.FirstOrDefault(m => m.ModelGroupName == "EBD")
            ?.Families;

            if (EBDdisplayFamilies != null)
            {
                foreach (var item in EBDdisplayFamilies)
                {
                    DisplayFamiliesEBD.Add(item);
                }
            }

            DisplayFamiliesSST.Clear();

            var SSTdisplayFamilies = rootModel.Groups
            .FirstOrDefault(g => g.GroupName == toolName)?
            .ModelGroups.FirstOrDefault(m => m.ModelGroupName == "SST")
            ?.Families;

            if (SSTdisplayFamilies != null)
            {
                foreach (var item in SSTdisplayFamilies)
                {
                    DisplayFamiliesSST.Add(item);
                }
            }

            DisplayFamiliesSHV.Clear();

            var SHVdisplayFamilies = rootModel.Groups
            .FirstOrDefault(g => g.GroupName == toolName)?
            .ModelGroups.FirstOrDefault(m => m.ModelGroupName == "SHV")
            ?.Families;

            if (SHVdisplayFamilies != null)
            {
                foreach (var item in SHVdisplayFamilies)
                {
                    DisplayFamiliesSHV.Add(item);
                }
            }
        }

        public void Run(RoutePaneManager paneMgr)
        {
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
