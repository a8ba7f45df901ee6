using System;
using System.IO;
using Autodesk.Revit.DB;
using ObteRo.Services.VoltageDropCalculation.Interfaces;

namespace ObteRo.View.VoltageDropCalculation
{
    /// <summary>
    /// 周波数をプロジェクト情報の共有パラメータとして読み書きするリポジトリ。
    /// </summary>
    public class VoltageDropProjectParameterRepository : IVoltageDropProjectParameterRepository
    {
        private const string SharedParameterGroupName = "KYTEC電圧降下";
        private const string FrequencyParameterName = "周波数";
        private static readonly Guid FrequencyParameterGuid = new Guid("c1fbcf70-0d25-4ef8-ab15-64fcd1d9c502");
        private const int DefaultFrequency = 50;

        private readonly Document _document;

        public VoltageDropProjectParameterRepository(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public void EnsureSharedParameterBound()
        {
            if (FindParameter() != null) return;

            // The definition is created in a temporary shared parameter file, and the user's own
            // file setting is restored afterwards.
            var application = _document.Application;
            var originalFileName = application.SharedParametersFilename;
            var temporaryFileName = Path.GetTempFileName();
            try
            {
                application.SharedParametersFilename = temporaryFileName;
                var group = application.OpenSharedParameterFile().Groups.Create(SharedParameterGroupName);
                var categories = application.Create.NewCategorySet();
                categories.Insert(Category.GetCategory(_document, BuiltInCategory.OST_ProjectInformation));
                var binding = application.Create.NewInstanceBinding(categories);
                var options = new ExternalDefinitionCreationOptions(FrequencyParameterName, SpecTypeId.Int.Integer)
                {
                    GUID = FrequencyParameterGuid
                };

                Modify("周波数共有パラメータを登録", () => _document.ParameterBindings.Insert(group.Definitions.Create(options), binding));
            }
            finally
            {
                application.SharedParametersFilename = originalFileName;
                File.Delete(temporaryFileName);
            }
        }

        /// <summary>
        /// 値が未設定のときだけ既定値（50Hz）を書き込む。
        /// </summary>
        public void InitializeDefaultFrequency()
        {
            if (LoadFrequency() != null) return;
            Modify("周波数の初期値を設定", () => RequireParameter().Set(DefaultFrequency));
        }

        /// <summary>
        /// 未登録・未設定（0）の場合は null。
        /// </summary>
        public int? LoadFrequency()
        {
            var parameter = FindParameter();
            if (parameter == null || parameter.AsInteger() == 0) return null;
            return parameter.AsInteger();
        }

        public void UpdateFrequency(int frequency)
        {
            Modify("周波数を更新", () => RequireParameter().Set(frequency));
        }

        /// <summary>
        /// 呼び出し元のトランザクションが開いていればその中で、無ければ自前のトランザクションで実行する。
        /// </summary>
        private void Modify(string transactionName, Action action)
        {
            if (_document.IsModifiable)
            {
                action();
                return;
            }

            using var transaction = new Transaction(_document, transactionName);
            transaction.Start();
            action();
            transaction.Commit();
        }

        private Parameter? FindParameter()
        {
            return _document.ProjectInformation.LookupParameter(FrequencyParameterName);
        }

        private Parameter RequireParameter()
        {
            return FindParameter()
                ?? throw new InvalidOperationException($"プロジェクト情報に共有パラメータ「{FrequencyParameterName}」がありません。");
        }
    }
}
