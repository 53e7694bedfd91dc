/*
 * Pairs an XML node with the article data built for it, rejecting null for either at construction;
 * neither reference can change afterwards.
 */
using System;
using System.Xml;

namespace FiscalPrinterEpsonFP90III.DataClasses
{
	public sealed class NodeArticleInfo
	{
		readonly private XmlNode _node;
		readonly private ArticleInfo _articleInfo;
		public XmlNode ArticleNode { get { return _node; } }
		public ArticleInfo ArticleInformation { get { return _articleInfo; } }

		public NodeArticleInfo(XmlNode node, ArticleInfo articleInfo)
		{
			if (node == null)
				throw new ArgumentNullException("Cannot instance with a null node");

			if (articleInfo == null)
				throw new ArgumentNullException("Cannot instance with a null article info");

			_node = node;
			_articleInfo = articleInfo;
		}
	}
}
