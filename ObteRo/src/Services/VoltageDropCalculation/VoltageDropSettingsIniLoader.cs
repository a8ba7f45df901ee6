/*
 * Reads three numeric voltage-drop settings from an INI file embedded as a manifest resource and
 * returns them in a VoltageDropSettings. LoadIniFile first calls LoadVoltageDropSettings to parse
 * the whole resource, then checks the section and each key in turn and parses each value as a
 * double. A missing section or key throws InvalidDataException, an unparseable number throws
 * FormatException, and the first failure stops loading. Errors while reading or parsing the
 * resource come out as InvalidOperationException.
 */
using IniParser;
using IniParser.Model;
using IniParser.Parser;
using System;
using System.IO;
using ObteRo.Models.VoltageDropCalculation;

namespace ObteRo.Services.VoltageDropCalculation
{
    /// <summary>
    /// ini ファイルから配線設定を読み取るクラス
    /// </summary>
    public class VoltageDropSettingsIniLoader
    {
        /// <summary>
        /// Values are parsed with double.TryParse without an explicit culture, so the current
        /// culture decides whether "1.5" or "1,5" is accepted.
        /// </summary>
        public VoltageDropSettings LoadIniFile()
        {
            VoltageDropSettings settings = new VoltageDropSettings();

            // ini ファイルを読み込む
            IniData voltageDropSettings = LoadVoltageDropSettings();

            // セクション 'VoltageDropSettings' が存在するかチェック
            if (!voltageDropSettings.Sections.ContainsSection("VoltageDropSettings"))
            {
                throw new InvalidDataException("INI ファイルにセクション 'VoltageDropSettings' が存在しません。");
            }

            // 'AllowableVoltageDropRate' の値をチェック
            if (!voltageDropSettings["VoltageDropSettings"].ContainsKey("AllowableVoltageDropRate"))
            {
                throw new InvalidDataException("'VoltageDropSettings' セクションに 'AllowableVoltageDropRate' キーが存在しません。");
            }
            var allowableVoltageDropRateString = voltageDropSettings["VoltageDropSettings"]["AllowableVoltageDropRate"];
            if (!double.TryParse(allowableVoltageDropRateString, out double allowableVoltageDropRateValue))
            {
                throw new FormatException($"'AllowableVoltageDropRate' の値が数値として無効です: {allowableVoltageDropRateString}");
            }
            // The value is stored as parsed, with no range check; negative or zero values are
            // accepted.
            settings.AllowableVoltageDropRate = allowableVoltageDropRateValue;

            // 'DefaultDemandFactor' の値をチェック
            if (!voltageDropSettings["VoltageDropSettings"].ContainsKey("DefaultDemandFactor"))
            {
                throw new InvalidDataException("'VoltageDropSettings' セクションに 'DefaultDemandFactor' キーが存在しません。");
            }
            var defaultDemandFactorString = voltageDropSettings["VoltageDropSettings"]["DefaultDemandFactor"];
            if (!double.TryParse(defaultDemandFactorString, out double defaultDemandFactorValue))
            {
                throw new FormatException($"'DefaultDemandFactor' の値が数値として無効です: {defaultDemandFactorString}");
            }
            settings.DefaultDemandFactor = defaultDemandFactorValue;

            // 'DefaultPowerFactor' の値をチェック
            if (!voltageDropSettings["VoltageDropSettings"].ContainsKey("DefaultPowerFactor"))
            {
                throw new InvalidDataException("'VoltageDropSettings' セクションに 'DefaultPowerFactor' キーが存在しません。");
            }
            var defaultPowerFactorString = voltageDropSettings["VoltageDropSettings"]["DefaultPowerFactor"];
            if (!double.TryParse(defaultPowerFactorString, out double defaultPowerFactorValue))
            {
                throw new FormatException($"'DefaultPowerFactor' の値が数値として無効です: {defaultPowerFactorString}");
            }
            settings.DefaultPowerFactor = defaultPowerFactorValue;

            return settings;
        }

        private IniData LoadVoltageDropSettings()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Must match the manifest name of the embedded file exactly; moving or renaming
                // the INI changes that name and loading then fails.
                const string resourceName = "ObteRo.Data.Settings.VoltageDropSettings.ini";

                // A missing resource becomes a FileNotFoundException, which the catch below wraps.
                using (var stream = assembly.GetManifestResourceStream(resourceName)
                    ?? throw new FileNotFoundException($"埋め込みリソースが見つかりません: {resourceName}"))
                using (var reader = new StreamReader(stream))
                {
                    string fileContent = reader.ReadToEnd();
                    var parser = new IniDataParser();
                    return parser.Parse(fileContent);
                }
            }
            catch (Exception ex)
            {
                // Every failure here, including INI syntax errors, reaches the caller as
                // InvalidOperationException with the original exception as the inner exception.
                throw new InvalidOperationException("VoltageDropSettings.ini の読み込みエラー: " + ex.Message, ex);
            }
        }
    }
}
