using System;
using System.Text;
using System.Reflection;
using System.Xml.XPath;
using System.Text.RegularExpressions;

public partial class XMLDocParser
{
	/// <summary>
	/// Builds the XPath expression that selects the member's entry in a compiler-made XML
	/// documentation file, by its documentation ID (T:, M:, P:, F:, E:; a conversion operator ends
	/// in ~ and its return type). The two flags are not used: the only caller passes false, false.
	/// Null for a member kind that has no ID.
	/// </summary>
	private StringBuilder BuildQueryExpr(MemberInfo memberInfo, bool declaringType, bool anyOverload)
	{
		string prefix;
		ParameterInfo[] parameters = null;
		string name = memberInfo is Type ? TypeId((Type)memberInfo)
			: TypeId(memberInfo.DeclaringType) + "." + memberInfo.Name.Replace('.', '#');
		if (memberInfo is Type)
			prefix = "T:";
		else if (memberInfo is MethodBase)
		{
			prefix = "M:";
			parameters = ((MethodBase)memberInfo).GetParameters();
			if (memberInfo is MethodInfo && ((MethodInfo)memberInfo).IsGenericMethodDefinition)
				name += "``" + ((MethodInfo)memberInfo).GetGenericArguments().Length;
		}
		else if (memberInfo is PropertyInfo)
		{
			prefix = "P:";
			parameters = ((PropertyInfo)memberInfo).GetIndexParameters();
		}
		else if (memberInfo is FieldInfo)
			prefix = "F:";
		else if (memberInfo is EventInfo)
			prefix = "E:";
		else
			return null;

		StringBuilder sb = new StringBuilder("/doc/members/member[@name='");
		sb.Append(prefix).Append(name);
		if (parameters != null && parameters.Length > 0)
		{
			sb.Append('(');
			for (int i = 0; i < parameters.Length; i++)
				sb.Append(i > 0 ? "," : "").Append(TypeId(parameters[i].ParameterType));
			sb.Append(')');
		}
		if (memberInfo is MethodInfo && (memberInfo.Name == "op_Implicit" || memberInfo.Name == "op_Explicit"))
			sb.Append('~').Append(TypeId(((MethodInfo)memberInfo).ReturnType));
		sb.Append("']");
		return sb;
	}

	/// <summary>
	/// A type's name as documentation IDs write it: nested types joined by '.', by-ref '@',
	/// arrays '[]' (rank 2 and more '[0:,0:]'), pointers '*', generic arguments in braces, generic
	/// parameters `n and ``n.
	/// </summary>
	private static string TypeId(Type type)
	{
		if (type.IsGenericParameter)
			return (type.DeclaringMethod != null ? "``" : "`") + type.GenericParameterPosition;
		if (type.IsArray && type.GetArrayRank() > 1)
			return TypeId(type.GetElementType()) + "[0:" + new StringBuilder().Insert(0, ",0:", type.GetArrayRank() - 1) + "]";
		if (type.HasElementType)
			return TypeId(type.GetElementType()) + (type.IsByRef ? "@" : type.IsPointer ? "*" : "[]");
		if (type.IsGenericType && !type.IsGenericTypeDefinition)
		{
			string def = TypeId(type.GetGenericTypeDefinition());
			string[] args = Array.ConvertAll(type.GetGenericArguments(), TypeId);
			return def.Substring(0, def.LastIndexOf('`')) + "{" + String.Join(",", args) + "}";
		}
		return type.FullName.Replace('+', '.');
	}

	/// <summary>
	/// Turns a documentation node into readable text. For the member element itself (isMember) the
	/// summary comes first, then the parameters under one heading (written while the static
	/// firstParam is still set), the return value and the remarks. Inside them, see and seealso give
	/// their cref without its prefix (or their langword), paramref and typeparamref their name, and para starts a new
	/// line; runs of whitespace become one space.
	/// </summary>
	private string RecursiveWalk(XPathNavigator node, XPathNavigator parent, bool isMember)
	{
		StringBuilder sb = new StringBuilder();
		if (isMember)
		{
			foreach (string section in new string[] { "summary", "param", "returns", "remarks" })
			{
				int start = sb.Length;
				XPathNodeIterator it = node.SelectChildren(section, "");
				while (it.MoveNext())
				{
					if (section == "param" && firstParam)
					{
						sb.Append("Parameters:").Append(Environment.NewLine);
						firstParam = false;
					}
					if (section == "param")
						sb.Append(it.Current.GetAttribute("name", "")).Append(": ");
					else if (section == "returns")
						sb.Append("Returns: ");
					else if (section == "remarks")
						sb.Append("Remarks: ");
					sb.Append(RecursiveWalk(it.Current, node, false)).Append(Environment.NewLine);
				}
				if (sb.Length > start)
					sb.Append(Environment.NewLine);
			}
			return sb.ToString().Trim();
		}

		switch (node.NodeType)
		{
			case XPathNodeType.Text:
			case XPathNodeType.Whitespace:
			case XPathNodeType.SignificantWhitespace:
				return Regex.Replace(node.Value, @"\s+", " ");
			case XPathNodeType.Element:
				if (node.Name == "see" || node.Name == "seealso")
				{
					string cref = node.GetAttribute("cref", "");
					if (cref.Length == 0)
						return node.GetAttribute("langword", "");
					return cref.Length > 1 && cref[1] == ':' ? cref.Substring(2) : cref;
				}
				if (node.Name == "paramref" || node.Name == "typeparamref")
					return node.GetAttribute("name", "");
				XPathNodeIterator children = node.SelectChildren(XPathNodeType.All);
				while (children.MoveNext())
					sb.Append(RecursiveWalk(children.Current, node, false));
				string inner = Regex.Replace(Regex.Replace(sb.ToString(), @" +", " "), @" ?(\r?\n) ?", "$1");
				if (node.Name == "para")
					return Environment.NewLine + inner.Trim() + Environment.NewLine;
				return parent.Name == "member" ? inner.Trim() : inner;
		}
		return "";
	}
}
