// Stand-in for GemBox.Document's mail merge (GemBox.Document.MailMerging): only what FenraTor calls, written
// from its callers, working on the OpenXml document. Template convention:
// - Fields are MERGEFIELD fields, simple (w:fldSimple) or complex (begin/instrText/separate/end in one
//   paragraph). The name is matched case-insensitively against the data source's public properties or fields,
//   or an IDictionary's keys. Switches honoured: \@ "format" and \# "format" (a .NET format string; AM/PM
//   becomes tt) and \* Upper / \* Lower. The replacement runs keep the field result's run formatting.
// - A repeated region is everything between the merge fields RangeStart:<Name> and RangeEnd:<Name>
//   (TableStart:/TableEnd: are read the same way). Both in one table (same or different rows): the rows
//   from the start's row to the end's row repeat. Both in separate paragraphs: those paragraphs and all
//   between repeat (a paragraph holding only a marker is dropped). Both in one paragraph: the inline content
//   between repeats. Regions nest.
// - Execute(record) merges every field outside any still unmerged region (body, headers, footers), and fills
//   a region outside other regions whose name is a member of the record holding a sequence.
// - Execute(data, name) fills the first region named <name> still in the document, one copy per item (a
//   single record or dictionary is one item, null is none); inside each copy, fields come from the item and
//   nested regions from the item's member of the region's name. Fields the item lacks stay for later
//   Execute calls. With no items the region is removed. A null name merges each item as Execute(record).
// - FieldMerging is raised for each field merged, with IsValueFound false when the source lacks the name;
//   the inlines left in e.Inlines replace a found field.
// - ClearOptions apply to what each Execute call merges ("merged" = a value that is not null or empty):
//   unused fields, paragraphs and table rows none of whose fields merged, copies with nothing merged. On
//   save, the ClearOptions then set also clear what is left: unmerged fields (RemoveUnusedFields), regions
//   never filled (RemoveEmptyRanges), and paragraphs/rows with no text besides unmerged fields.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace GemBox.Document.MailMerging
{
    [Flags]
    public enum MailMergeClearOptions
    {
        None = 0,
        RemoveEmptyParagraphs = 1,
        RemoveEmptyRanges = 2,
        RemoveEmptyTableRows = 4,
        RemoveUnusedFields = 8,
        All = RemoveEmptyParagraphs | RemoveEmptyRanges | RemoveEmptyTableRows | RemoveUnusedFields
    }

    public sealed class FieldMergingEventArgs : EventArgs
    {
        internal FieldMergingEventArgs(DocumentModel document, Field field, string fieldName, bool isValueFound, object value)
        {
            Document = document;
            Field = field;
            FieldName = fieldName;
            IsValueFound = isValueFound;
            Value = value;
        }

        public DocumentModel Document { get; }
        public Field Field { get; }
        public string FieldName { get; }
        public bool IsValueFound { get; }
        public object Value { get; }
        public InlineCollection Inlines { get; } = new();
    }

    public sealed class MailMerge
    {
        private const string W14 = "http://schemas.microsoft.com/office/word/2010/wordml";
        private static readonly Regex MergeFieldCode = new(@"^\s*MERGEFIELD\s+(?:""(?<name>[^""]*)""|(?<name>[^\s\\]+))(?<switches>.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex MarkerName = new(@"^(?:Range|Table)(?<edge>Start|End):(?<region>.+)$", RegexOptions.IgnoreCase);
        private readonly DocumentModel _document;

        internal MailMerge(DocumentModel document) => _document = document;

        public MailMergeClearOptions ClearOptions { get; set; }

        public event EventHandler<FieldMergingEventArgs> FieldMerging;

        public void Execute(object dataSource) => MergeScope(_document.Roots.ToList<OpenXmlElement>(), dataSource);

        public void Execute(object dataSource, string rangeName)
        {
            if (string.IsNullOrEmpty(rangeName))
            {
                foreach (var item in Items(dataSource)) Execute(item);
                return;
            }

            var (fields, pairs) = Pair(_document.Roots);
            var start = fields.FirstOrDefault(x => pairs.ContainsKey(x) && Same(Marker(x)?.Region, rangeName));
            if (start is not null) Expand(start, pairs[start], Items(dataSource));
        }

        /// <summary>On save: the ClearOptions in force clear what no Execute call filled.</summary>
        internal void ClearLeftovers()
        {
            if (ClearOptions == MailMergeClearOptions.None) return;
            while (ClearOptions.HasFlag(MailMergeClearOptions.RemoveEmptyRanges))
            {
                var (fields, pairs) = Pair(_document.Roots);
                var start = fields.FirstOrDefault(pairs.ContainsKey);
                if (start is null) break;
                Expand(start, pairs[start], []);
            }

            var (plain, _) = Walk(_document.Roots);
            Clear(plain.Select(x => (x, x.Ancestors<Paragraph>().FirstOrDefault(), x.Ancestors<TableRow>().FirstOrDefault(), false, false)).ToList(), true);
        }

        private int MergeScope(IReadOnlyList<OpenXmlElement> scope, object record)
        {
            var (plain, regions) = Walk(scope);
            var results = new List<(SimpleField, Paragraph, TableRow, bool Found, bool Merged)>();
            foreach (var field in plain)
            {
                var paragraph = field.Ancestors<Paragraph>().FirstOrDefault();
                var row = field.Ancestors<TableRow>().FirstOrDefault();
                var (found, merged) = MergeField(field, record);
                results.Add((field, paragraph, row, found, merged));
            }

            var count = results.Count(x => x.Merged);
            foreach (var (start, end, name) in regions)
                if (TryGetValue(record, name, out var value) && value is IEnumerable and not string)
                    count += Expand(start, end, Items(value));
            Clear(results, false);
            return count;
        }

        private (bool Found, bool Merged) MergeField(SimpleField simpleField, object record)
        {
            var match = MergeFieldCode.Match(simpleField.Instruction?.Value ?? string.Empty);
            var name = match.Groups["name"].Value;
            var found = TryGetValue(record, name, out var value);
            var format = (RunProperties)simpleField.Descendants<W.Run>().FirstOrDefault()?.RunProperties?.CloneNode(true);
            var field = new Field(_document, simpleField.Instruction?.Value, format);
            var args = new FieldMergingEventArgs(_document, field, name, found, value);
            args.Inlines.Add(value as Inline ?? new Run(_document, Format(value, match.Groups["switches"].Value)));
            FieldMerging?.Invoke(this, args);
            if (!found) return (false, false);
            var root = simpleField.Ancestors<OpenXmlPartRootElement>().First();
            foreach (var inline in args.Inlines) simpleField.InsertBeforeSelf(inline.ToXml(root.OpenXmlPart, field.CharacterFormat.Properties));
            simpleField.Remove();
            return (true, args.Inlines.Any(x => x is not Run run || run.Text.Length > 0));
        }

        /// <summary>Repeats the region between the markers once per item; returns how many fields merged.</summary>
        private int Expand(SimpleField start, SimpleField end, IEnumerable<object> items)
        {
            var common = start.Ancestors().First(x => end.Ancestors().Contains(x));
            if (common is TableRow) common = common.Parent;
            OpenXmlElement ChildOfCommon(OpenXmlElement element) => element.Parent == common ? element : element.Ancestors().First(x => x.Parent == common);
            var last = ChildOfCommon(end);
            var unit = new List<OpenXmlElement>();
            for (var element = ChildOfCommon(start); element is not null; element = element.NextSibling())
            {
                unit.Add(element);
                if (element == last) break;
            }

            var markerParagraphs = new[] { start, end }.Select(x => x.Ancestors<Paragraph>().FirstOrDefault()).Distinct().ToList();
            unit.Remove(start);
            unit.Remove(end);
            start.Remove();
            end.Remove();
            foreach (var paragraph in markerParagraphs)
                if (paragraph is not null && unit.Contains(paragraph) && Blank(paragraph, false))
                {
                    unit.Remove(paragraph);
                    paragraph.Remove();
                }

            var merged = 0;
            if (unit.Count > 0)
            {
                foreach (var item in items)
                {
                    var copies = unit.Select(x => x.CloneNode(true)).ToList();
                    foreach (var copy in copies)
                    {
                        foreach (var element in copy.Descendants().Prepend(copy))
                        {
                            element.RemoveAttribute("paraId", W14);
                            element.RemoveAttribute("textId", W14);
                        }

                        unit[0].InsertBeforeSelf(copy);
                    }

                    var count = MergeScope(copies, item);
                    if (count == 0 && ClearOptions.HasFlag(MailMergeClearOptions.RemoveEmptyRanges))
                        foreach (var copy in copies) copy.Remove();
                    merged += count;
                }
            }

            foreach (var element in unit) element.Remove();
            Repair(common);
            return merged;
        }

        private void Clear(List<(SimpleField Field, Paragraph Paragraph, TableRow Row, bool Found, bool Merged)> results, bool strict)
        {
            if (ClearOptions.HasFlag(MailMergeClearOptions.RemoveUnusedFields))
                foreach (var result in results.Where(x => !x.Found)) result.Field.Remove();
            if (ClearOptions.HasFlag(MailMergeClearOptions.RemoveEmptyTableRows))
                foreach (var row in results.Where(x => x.Row is not null).GroupBy(x => x.Row))
                    if (row.All(x => !x.Merged) && (!strict || Blank(row.Key, true)) && Attached(row.Key))
                    {
                        var table = row.Key.Parent;
                        row.Key.Remove();
                        Repair(table);
                    }

            if (ClearOptions.HasFlag(MailMergeClearOptions.RemoveEmptyParagraphs))
                foreach (var paragraph in results.Where(x => x.Paragraph is not null).GroupBy(x => x.Paragraph))
                    if (paragraph.All(x => !x.Merged) && (!strict || Blank(paragraph.Key, true)) && Attached(paragraph.Key))
                    {
                        var keep = paragraph.Key.ParagraphProperties?.GetFirstChild<SectionProperties>() is not null ||
                                   paragraph.Key.Parent is TableCell cell && cell.Elements<Paragraph>().Count() == 1;
                        if (!keep) paragraph.Key.Remove();
                        else foreach (var child in paragraph.Key.ChildElements.Where(x => x is not ParagraphProperties).ToList()) child.Remove();
                    }
        }

        /// <summary>A table keeps at least one row (else it goes) and a cell ends with a paragraph.</summary>
        private static void Repair(OpenXmlElement container)
        {
            if (container is Table table && !table.Elements<TableRow>().Any() && table.Parent is { } parent)
            {
                table.Remove();
                container = parent;
            }

            if (container is TableCell cell && cell.LastChild is not Paragraph) cell.Append(new Paragraph());
        }

        private static bool Attached(OpenXmlElement element) => element.Ancestors<OpenXmlPartRootElement>().Any();

        /// <summary>No text (outside merge fields, when <paramref name="ignoreFields"/>), picture or field.</summary>
        private static bool Blank(OpenXmlElement element, bool ignoreFields) =>
            !element.Descendants<Drawing>().Any() &&
            (ignoreFields || !element.Descendants<SimpleField>().Any()) &&
            element.Descendants<Text>().Where(x => !ignoreFields || !x.Ancestors<SimpleField>().Any()).All(x => string.IsNullOrWhiteSpace(x.Text));

        private static (string Region, bool Start)? Marker(SimpleField field)
        {
            var match = MarkerName.Match(MergeFieldCode.Match(field.Instruction?.Value ?? string.Empty).Groups["name"].Value);
            return match.Success ? (match.Groups["region"].Value.Trim(), Same(match.Groups["edge"].Value, "Start")) : null;
        }

        private static bool Same(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

        /// <summary>The merge fields in document order and each region start with its end.</summary>
        private static (List<SimpleField> Fields, Dictionary<SimpleField, SimpleField> Pairs) Pair(IEnumerable<OpenXmlElement> scope)
        {
            var fields = scope.SelectMany(x => x is SimpleField field ? [field] : x.Descendants<SimpleField>())
                .Where(x => MergeFieldCode.IsMatch(x.Instruction?.Value ?? string.Empty)).ToList();
            var pairs = new Dictionary<SimpleField, SimpleField>();
            var open = new List<(SimpleField Field, string Region)>();
            foreach (var field in fields)
            {
                if (Marker(field) is not { } marker) continue;
                if (marker.Start)
                {
                    open.Add((field, marker.Region));
                    continue;
                }

                var index = open.FindLastIndex(x => Same(x.Region, marker.Region));
                if (index < 0) continue;
                pairs[open[index].Field] = field;
                open.RemoveRange(index, open.Count - index);
            }

            return (fields, pairs);
        }

        /// <summary>Fields outside any region, and the outermost regions.</summary>
        private static (List<SimpleField> Plain, List<(SimpleField Start, SimpleField End, string Name)> Regions) Walk(IEnumerable<OpenXmlElement> scope)
        {
            var (fields, pairs) = Pair(scope);
            var plain = new List<SimpleField>();
            var regions = new List<(SimpleField, SimpleField, string)>();
            for (var index = 0; index < fields.Count; index++)
            {
                if (pairs.TryGetValue(fields[index], out var end))
                {
                    regions.Add((fields[index], end, Marker(fields[index])!.Value.Region));
                    index = fields.IndexOf(end, index);
                }
                else if (Marker(fields[index]) is null) plain.Add(fields[index]);
            }

            return (plain, regions);
        }

        private static IEnumerable<object> Items(object source) => source switch
        {
            null => [],
            string or IDictionary => [source],
            IEnumerable sequence => sequence.Cast<object>(),
            _ => [source]
        };

        private static bool TryGetValue(object record, string name, out object value)
        {
            value = null;
            if (record is null) return false;
            if (record is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary)
                    if (Same(Convert.ToString(entry.Key, CultureInfo.InvariantCulture), name))
                    {
                        value = entry.Value;
                        return true;
                    }

                return false;
            }

            var type = record.GetType();
            if (type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(x => Same(x.Name, name) && x.GetIndexParameters().Length == 0) is { } property)
            {
                value = property.GetValue(record);
                return true;
            }

            if (type.GetFields(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(x => Same(x.Name, name)) is { } member)
            {
                value = member.GetValue(record);
                return true;
            }

            return false;
        }

        private static string Format(object value, string switches)
        {
            if (value is null) return string.Empty;
            var format = Regex.Match(switches, @"\\[@#]\s*(?:""(?<f>[^""]*)""|(?<f>\S+))");
            var text = format.Success && value is IFormattable formattable
                ? formattable.ToString(format.Groups["f"].Value.Replace("AM/PM", "tt").Replace("am/pm", "tt"), CultureInfo.CurrentCulture)
                : Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
            var textCase = Regex.Match(switches, @"\\\*\s*(?<c>Upper|Lower)\b", RegexOptions.IgnoreCase);
            if (!textCase.Success) return text;
            return Same(textCase.Groups["c"].Value, "Upper") ? text.ToUpper(CultureInfo.CurrentCulture) : text.ToLower(CultureInfo.CurrentCulture);
        }

        /// <summary>Turns each complex MERGEFIELD field (begin..end in one paragraph, not nested) into a simple
        /// field holding its result runs.</summary>
        internal static void SimplifyFields(OpenXmlElement root)
        {
            foreach (var paragraph in root.Descendants<Paragraph>().ToList())
            {
                var frames = new List<(List<W.Run> Runs, StringBuilder Code, List<W.Run> Result, bool[] State)>();
                foreach (var run in paragraph.Descendants<W.Run>().ToList())
                {
                    var kind = run.GetFirstChild<FieldChar>()?.FieldCharType?.Value;
                    if (kind == FieldCharValues.Begin)
                    {
                        foreach (var frame in frames) frame.State[1] = true;
                        frames.Add(([], new StringBuilder(), [], new bool[2]));
                    }

                    if (frames.Count == 0) continue;
                    foreach (var frame in frames) frame.Runs.Add(run);
                    var top = frames[^1];
                    if (kind is null && !top.State[0]) top.Code.Append(string.Concat(run.Elements<FieldCode>().Select(x => x.Text)));
                    else if (kind is null) top.Result.Add(run);
                    else if (kind == FieldCharValues.Separate) top.State[0] = true;
                    else if (kind == FieldCharValues.End)
                    {
                        frames.RemoveAt(frames.Count - 1);
                        var code = top.Code.ToString();
                        if (top.State[1] || !MergeFieldCode.IsMatch(code) || top.Runs.Any(x => x.Parent != top.Runs[0].Parent)) continue;
                        var result = top.Result.Select(x => (W.Run)x.CloneNode(true)).ToList();
                        if (result.Count == 0)
                            result.Add(new W.Run((RunProperties)top.Runs[0].RunProperties?.CloneNode(true),
                                new Text("«" + MergeFieldCode.Match(code).Groups["name"].Value + "»")));
                        var simple = new SimpleField { Instruction = code };
                        simple.Append(result);
                        top.Runs[0].InsertBeforeSelf(simple);
                        foreach (var part in top.Runs) part.Remove();
                    }
                }
            }
        }
    }
}
