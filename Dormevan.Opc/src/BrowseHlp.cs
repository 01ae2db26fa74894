/*
 * Extension helpers on IOpcBrowser that look up a child node by name or an item property by id,
 * and use a service-supplied finder first when one is registered.
 */
using System.Linq;
using TorteBex.Library;

namespace Dormevan.Opc
{
	public static class BrowseHlp
	{
		public static object FindChildNode(this IOpcBrowser browser, object node, string childName)
		{
			var childNodeFinder = ServiceProviderHlp.GetService<IOpcBrowser_FindChildNode>(browser);
			if (childNodeFinder != null)
				return childNodeFinder.FindChildNode(node, childName);
			// Without a finder, regular children are scanned by name first. Property nodes are
			// tried only when no child matches and the node is an item, so a child and a property
			// with the same name resolve to the child.
			foreach (var childNode in browser.GetNodeChildren(node))
			{
				if (browser.GetNodeName(childNode) == childName)
					return childNode;
			}
			if (browser.IsItem(node))
			{
				foreach (var property in browser.GetItemProperties(node))
				{
					var propNode = browser.GetNodeForProperty(node, property);
					if (propNode != null && browser.GetNodeName(propNode) == childName)
						return propNode;
				}
			}
			return null;
		}

		public static ItemProperty FindProperty(this IOpcBrowser browser, object node, int propertyId)
		{
			return browser.GetItemProperties(node).OrEmpty().FirstOrDefault(p => p.PropertyId == propertyId);
		}
	}
}
