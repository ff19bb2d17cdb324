// SKELETON, replaced by the XML documentation issue.
using System.Text;
using System.Reflection;
using System.Xml.XPath;
public partial class XMLDocParser
{
	private StringBuilder BuildQueryExpr(MemberInfo memberInfo, bool a, bool b) { return null; }
	private string RecursiveWalk(XPathNavigator node, XPathNavigator parent, bool a) { return null; }
}
