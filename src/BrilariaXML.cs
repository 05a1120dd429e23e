using System;
using System.Xml;
using System.Text;

/// <summary>
/// Auxiliary class with XML related functionalities
/// </summary>

class BrilariaXML
    {
    public static string getValueFromXMLChildNode(XmlNode node, string childName)
        {
        string toReturn = null;
        // If several children share the name, the last one wins. No match gives null.
        foreach (XmlNode childChildNode in node.ChildNodes)
            {
            if (childChildNode.LocalName == childName)
                { toReturn = childChildNode.InnerText; }
            }
        return toReturn;
        }

    public static string RemoveIllegalXMLCharacters(string Content)
        {
        StringBuilder SB = new StringBuilder();
        char character = '\u0000';
        // Both null and empty input give an empty string, never null.
        if (Content == null || Content == String.Empty)
            { return String.Empty; }

        for (int i = 0; i <= Content.Length - 1; i++)
            {
            character = Content[i];

            // The kept ranges are tab, line feed, carriage return and the character ranges XML
            // allows. A character above 0xFFFF is two surrogate halves, kept only as a pair.
            if (Microsoft.VisualBasic.Strings.AscW(character) == 9 |
                Microsoft.VisualBasic.Strings.AscW(character) == 10 |
                Microsoft.VisualBasic.Strings.AscW(character) == 13 |
                (Microsoft.VisualBasic.Strings.AscW(character) >= 0x20 & Microsoft.VisualBasic.Strings.AscW(character) <= 0xD7FF) |
                (Microsoft.VisualBasic.Strings.AscW(character) >= 0xE000 & Microsoft.VisualBasic.Strings.AscW(character) <= 0xFFFD) |
                char.IsSurrogatePair(Content, i) | (i > 0 && char.IsSurrogatePair(Content, i - 1)))
                {
                SB.Append(character);
                }
            }
        return SB.ToString();
        
    }
    }
