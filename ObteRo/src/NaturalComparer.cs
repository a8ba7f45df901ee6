using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// 자연 정렬: 숫자 토큰은 값으로 비교, 문자 토큰은 Ordinal로 비교.
/// 예) "Sheet2"가 "Sheet10"보다 앞에 오도록 함.
/// - Unicode 정규화: 조합형/분해형 차이 제거(자모 결합 등).
/// </summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new NaturalComparer();

    private static readonly Regex TokenRegex =
        new Regex(@"(\d+)|(\D+)", RegexOptions.Compiled);

    public int Compare(string x, string y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        // 유니코드 정규화로 조합 차이 제거
        x = x.Normalize(System.Text.NormalizationForm.FormKC);
        // FormKC also turns full-width digits into ASCII ones, so they tokenize as numbers.
        y = y.Normalize(System.Text.NormalizationForm.FormKC);

        // "Sheet10" splits into "Sheet" and 10; against "Sheet2" the text ties and 2 < 10 decides.
        var ax = Tokenize(x);
        var by = Tokenize(y);

        int len = Math.Min(ax.Count, by.Count);
        for (int i = 0; i < len; i++)
        {
            var a = ax[i];
            var b = by[i];

            // 한쪽이 숫자, 다른 쪽이 문자 → 숫자 토큰을 더 "작은" 것으로 취급
            if (a.isNum && b.isNum)
            {
                // Leading zeros are lost, so "a07" and "a7" compare equal unless a later token
                // differs.
                int c = a.num.CompareTo(b.num);
                if (c == 0)
                {
                    string ta = a.text.TrimStart('0'), tb = b.text.TrimStart('0');
                    c = ta.Length != tb.Length ? ta.Length.CompareTo(tb.Length) : StringComparer.Ordinal.Compare(ta, tb);
                }
                if (c != 0) return c;
            }
            else if (!a.isNum && !b.isNum)
            {
                int c = StringComparer.Ordinal.Compare(a.text, b.text);
                if (c != 0) return c;
            }
            else
            {
                return (a.isNum ? -1 : 1);
            }
        }

        // 앞부분이 모두 같으면 짧은 문자열이 앞
        return ax.Count.CompareTo(by.Count);
    }

    private static List<(bool isNum, int num, string text)> Tokenize(string input)
    {
        var list = new List<(bool, int, string)>();
        foreach (Match m in TokenRegex.Matches(input))
        {
            // A digit run above int.MaxValue keeps its digits in text and is compared by them.
            if (m.Groups[1].Success)
            {
                string digits = m.Groups[1].Value;
                list.Add(int.TryParse(digits, out int n) ? (true, n, string.Empty) : (true, int.MaxValue, digits));
            }
            else
                list.Add((false, 0, m.Groups[2].Value));
        }
        return list;
    }
}
