/*
 * Reads the PB type ratings JSON embedded in the assembly as a manifest resource and deserializes
 * it into a PbTypeRatingsModel. It throws rather than returning null when the resource is missing,
 * empty or deserializes to null.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Services.VoltageDropCalculation
{
    /// <summary>
    /// PBのタイプ定格リスト（JSON）を読み込む
    /// </summary>
    public class PbTypeRatingsJsonLoader
    {
        public PbTypeRatingsModel LoadPbTypeRatings()
        {
            var assembly = Assembly.GetExecutingAssembly();
            string json = string.Empty;

            using (Stream stream = assembly.GetManifestResourceStream("ObteRo.Data.Settings.PbTypeRatings.json")
                                   ?? throw new FileNotFoundException("埋め込みリソースが見つかりません: ObteRo.Data.Settings.PbTypeRatings.json"))
            using (var reader = new StreamReader(stream))
                json = reader.ReadToEnd();

            if (string.IsNullOrEmpty(json))
                throw new InvalidDataException("JSON ファイルの内容が空です。");

            // No serializer options are passed, so System.Text.Json uses its default
            // case-sensitive property matching.
            return JsonSerializer.Deserialize<PbTypeRatingsModel>(json)
                   ?? throw new InvalidDataException("JSON データを正しく読み込めませんでした。");
        }
    }
}
