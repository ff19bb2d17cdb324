/*
 * Checks that the XMLDocParser obtained through DialogDriver turns the compiler's XML
 * documentation file into readable text. XmlDocFixture exists only to be documented: each of its
 * members gives the parser a different kind of member whose entry it must find. Every test queries
 * the XML file written beside the test assembly, passing either a MemberInfo or a GCHandle pointer
 * to one. The results cover formatting, null results for missing entries or bad files, and
 * repeated queries on one parser.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;
using static DialogDriver;

/// <summary>A documented   fixture
/// whose entries the compiler writes into the test assembly's XML file.</summary>
public class XmlDocFixture
{
	/// <summary>Makes a fixture from <paramref name="seed"/>.</summary>
	/// <param name="seed">The seed.</param>
	public XmlDocFixture(int seed) { Count = seed; }

	/// <remarks>Written before the summary in the source.</remarks>
	/// <summary>Adds <paramref name="b"/> to <paramref name="a"/>; see <see cref="Count"/>.</summary>
	/// <param name="a">The first addend.</param>
	/// <param name="b">The second addend.</param>
	/// <returns>The sum, as <see cref="T:System.Int32"/>.</returns>
	public int Add(int a, int b) { return a + b; }

	/// <summary>Adds three.</summary>
	/// <param name="a">One.</param><param name="b">Two.</param><param name="c">Three.</param>
	public int Add(int a, int b, int c) { return a + b + c; }

	/// <summary>Fills by reference.</summary>
	/// <param name="values">The values.</param>
	/// <param name="total">The total.</param>
	public void Fill(string[] values, ref double total) { }

	/// <summary>The count.</summary>
	public int Count { get; set; }

	/// <summary>The item at an index.</summary>
	public string this[int index] { get { return null; } }

	/// <summary>A plain field.</summary>
	public long Field;

	/// <summary>Raised on change.</summary>
	public event EventHandler Changed { add { } remove { } }

	/// <summary>A nested type, <see langword="null"/>   never.
	/// <para>Second
	/// paragraph.</para></summary>
	public class Inner { }

	/// <summary>Picks one.</summary>
	public T Pick<T>(T[] items, System.Collections.Generic.List<T> more, int other) { return default(T); }

	/// <summary>Pokes.</summary>
	public unsafe void Poke(int* p) { }

	/// <summary>
	/// Has no doc comment, so the XML file holds no entry for it, and the last test expects null
	/// for it.
	/// </summary>
	public void Undocumented() { }

	/// <summary>Sets the grid.</summary>
	public void SetGrid(double[,] grid, int[,,] cube) { }

	/// <summary>To a reading.</summary>
	public static implicit operator double(XmlDocFixture f) { return f.Count; }
}

public class XmlDocTests
{
	static readonly string s_xml = Path.ChangeExtension(new Uri(typeof(XmlDocTests).Assembly.CodeBase).LocalPath, ".xml");
	static readonly Type s_t = typeof(XmlDocFixture);

	/// <summary>
	/// Each call builds a new parser, so tests share no parser state.
	/// </summary>
	static XMLDocParser Parser() { return NewVee2Net().GetXMLDocParser(); }

	[Fact]
	public void HostQueriesAMethodByGCHandle()
	{
		// The two-int signature selects the two-argument Add overload and not the three-argument
		// one.
		GCHandle h = GCHandle.Alloc(s_t.GetMethod("Add", new[] { typeof(int), typeof(int) }));
		try
		{
			// The member arrives as a handle pointer rather than a MemberInfo, so the parser must
			// resolve it from the handle.
			string text = Parser().Query(s_xml, GCHandle.ToIntPtr(h));
			string nl = Environment.NewLine;
			// Sections come out as summary, parameters, returns and then remarks, even though
			// remarks comes first in the source. A paramref shows just its name. A cref shows its
			// type-qualified name without the "T:" prefix.
			Assert.Equal("Adds b to a; see XmlDocFixture.Count." + nl + nl
				+ "Parameters:" + nl + "a: The first addend." + nl + "b: The second addend." + nl + nl
				+ "Returns: The sum, as System.Int32." + nl + nl
				+ "Remarks: Written before the summary in the source.", text);
			// The query must not free the caller's handle; the finally block frees it.
			Assert.True(h.IsAllocated);
		}
		finally { h.Free(); }
	}

	[Fact]
	public void EveryMemberKindFindsItsOwnEntry()
	{
		XMLDocParser p = Parser();
		// Only prefixes are compared, and the first one checks that a run of spaces collapses to
		// one.
		var cases = new Tuple<MemberInfo, string>[]
		{
			Tuple.Create((MemberInfo)s_t, "A documented fixture whose entries"),
			Tuple.Create((MemberInfo)typeof(XmlDocFixture.Inner), "A nested type, null never."),
			Tuple.Create((MemberInfo)s_t.GetConstructor(new[] { typeof(int) }), "Makes a fixture from seed."),
			Tuple.Create((MemberInfo)s_t.GetMethod("Add", new[] { typeof(int), typeof(int), typeof(int) }), "Adds three."),
			Tuple.Create((MemberInfo)s_t.GetMethod("Fill"), "Fills by reference."),
			Tuple.Create((MemberInfo)s_t.GetMethod("Pick"), "Picks one."),
			Tuple.Create((MemberInfo)s_t.GetMethod("Poke"), "Pokes."),
			Tuple.Create((MemberInfo)s_t.GetProperty("Count"), "The count."),
			Tuple.Create((MemberInfo)s_t.GetProperty("Item"), "The item at an index."),
			Tuple.Create((MemberInfo)s_t.GetField("Field"), "A plain field."),
			Tuple.Create((MemberInfo)s_t.GetEvent("Changed"), "Raised on change."),
			Tuple.Create((MemberInfo)s_t.GetMethod("SetGrid"), "Sets the grid."),
			Tuple.Create((MemberInfo)s_t.GetMethod("op_Implicit"), "To a reading."),
		};
		foreach (var c in cases)
		{
			string text = p.Query(s_xml, c.Item1);
			// The failure message names the member and shows the text returned.
			Assert.True(text != null && text.StartsWith(c.Item2), c.Item1 + ": " + text);
		}
	}

	[Fact]
	public void ParagraphStartsANewLine()
	{
		string nl = Environment.NewLine;
		// A para element starts a new line, while a line break inside it becomes a single space.
		Assert.Equal("A nested type, null never." + nl + "Second paragraph.",
			Parser().Query(s_xml, typeof(XmlDocFixture.Inner)));
	}

	[Fact]
	public void ParameterHeadingIsWrittenOncePerQuery()
	{
		XMLDocParser p = Parser();
		MethodInfo add3 = s_t.GetMethod("Add", new[] { typeof(int), typeof(int), typeof(int) });
		// Querying twice on one parser shows that section headings do not build up between
		// queries.
		for (int i = 0; i < 2; i++)
		{
			string text = p.Query(s_xml, add3);
			Assert.Equal(text.IndexOf("Parameters:"), text.LastIndexOf("Parameters:"));
			Assert.Contains("a: One." + Environment.NewLine + "b: Two." + Environment.NewLine + "c: Three.", text);
		}
		// A member with no param entries gets no heading at all.
		Assert.DoesNotContain("Parameters:", p.Query(s_xml, s_t.GetProperty("Count")));
	}

	[Fact]
	public void MissingEntryOrUnreadableFileGivesNull()
	{
		XMLDocParser p = Parser();
		Assert.Null(p.Query(s_xml, s_t.GetMethod("Undocumented")));
		// The getter has no entry of its own; only the property Count does.
		Assert.Null(p.Query(s_xml, s_t.GetProperty("Count").GetGetMethod()));
		Assert.Null(p.Query(Path.Combine(Path.GetTempPath(), "no-such-doc.xml"), s_t));
		string bad = Path.GetTempFileName();
		// Unclosed elements make the file malformed XML.
		File.WriteAllText(bad, "<doc><members>");
		try { Assert.Null(p.Query(bad, s_t)); }
		finally { File.Delete(bad); }
	}
}
