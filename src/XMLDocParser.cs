using System;
using System.Collections; 
using System.Xml.XPath;            // for XPath query
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;

public partial class XMLDocParser : MarshalByRefObject
{
	/// <summary>
	/// The caches are per instance and keyed by the XML file path.
	/// </summary>
	public XMLDocParser()
	{
		if (m_XPathDocuments == null) 
		{
			m_XPathDocuments = new Hashtable();
		}
		
		if (m_XPathNavigators == null)
		{
			m_XPathNavigators = new Hashtable();
		}
	}

    /// <summary>
    /// A null lease never expires, so a remote proxy to this parser is not disconnected while its
    /// domain lives.
    /// </summary>
    public override Object InitializeLifetimeService()
    {
        return null;
    }

	/// <summary>
	/// Only the first matching node is used, with a clone moved to its parent passed alongside. Any
	/// exception gives null.
	/// </summary>
	private String Query(XPathNodeIterator myXPathNodeIterator)
	{
		String returnString = null;
		try
		{
			if (myXPathNodeIterator != null && myXPathNodeIterator.MoveNext())
			{
				XPathNavigator navTemp = myXPathNodeIterator.Current.Clone();
				navTemp.MoveToParent();
				returnString = RecursiveWalk(myXPathNodeIterator.Current, navTemp, true);
			}
		}
		catch (Exception)
		{
			returnString = null;
		}
		return returnString;
	}

	/// <summary>
	/// Returns null when the file cannot be loaded or the member gives no expression. Errors from
	/// Select are rethrown.
	/// </summary>
	public String Query (string xmlFileCodeBase, MemberInfo memberInfo)
	{
		XPathNodeIterator workingIterator = null;
		XPathDocument xpathDoc = null;
		XPathNavigator xpathNavi = null;
		try
		{
			Initialize(xmlFileCodeBase, ref xpathDoc, ref xpathNavi);
		}
		catch (Exception)
		{
			return null;
		}

		if (xpathDoc == null || xpathNavi == null)
			return null;

		// Create Expression that will be used for query
		StringBuilder sb = BuildQueryExpr(memberInfo, false, false);
     
		if (sb == null || sb.Length == 0)
			return null;

		try
		{
			// using "Select" method of XPathNavigator class for selecting
			// node coresponding to defined xpath expression
			workingIterator = xpathNavi.Select (sb.ToString()); 
		}
		catch (Exception)
		{
			throw;
		}

        // Enable recursive search for class level doc.
        firstParam = true;
		// firstParam is static, so it is shared by every instance and thread, and each query
		// resets it before walking.
		return Query(workingIterator);
	}


    /// <summary>
    /// The pointer must be a GCHandle whose target is a MemberInfo. The handle is not freed here,
    /// so the caller keeps ownership.
    /// </summary>
    public String Query(string xmlFileCodeBase, IntPtr pMemberInfo)
    {
        return Query(xmlFileCodeBase, (MemberInfo)((GCHandle)pMemberInfo).Target);
    }

    private static bool firstParam = true;

	private void Initialize(string codeBase, 
		ref XPathDocument xPathDocument, 
		ref XPathNavigator xPathNavigator)
	{
		// The cache key is the exact path string, so a differently spelled path loads the file
		// again.
		if (m_XPathDocuments[codeBase] != null)
		{
			xPathDocument = m_XPathDocuments[codeBase] as
                XPathDocument;
			xPathNavigator = m_XPathNavigators[codeBase] as 
                XPathNavigator;
		}
		else
		{
			try
			{
				xPathDocument = new XPathDocument(codeBase);
				// use CreateNavigator method of XPathDocument class
				// for creating XPathNavigator object
				xPathNavigator = xPathDocument.CreateNavigator();
			}
			catch (Exception)
			{
				throw;
			}
			
			if (xPathDocument != null && xPathNavigator != null)
            {        
				// Both tables are filled together, only when the document and navigator both
				// exist; one writer at a time, and a query that loaded the same file meanwhile
				// replaces its entry.
				lock (m_XPathDocuments)
				{
					m_XPathDocuments[codeBase] = xPathDocument;
					m_XPathNavigators[codeBase] = xPathNavigator;
				}
			}
		}
		return;
	}

	private Hashtable m_XPathDocuments;
	private Hashtable m_XPathNavigators;
}
