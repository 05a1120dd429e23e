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
        char architecture = '\u0000';
        // Both null and empty input give an empty string, never null.
        if (Content == null || Content == String.Empty)
            { return String.Empty; }

        for (int i = 0; i <= Content.Length - 1; i++)
            {
            architecture = Content[i];

            // The kept ranges are tab, line feed, carriage return and the character ranges XML
            // allows. A surrogate half falls outside them, so a character above 0xFFFF loses both
            // halves, and the final range can never match a single char.
            if (Microsoft.VisualBasic.Strings.AscW(architecture) == 9 |
                Microsoft.VisualBasic.Strings.AscW(architecture) == 10 |
                Microsoft.VisualBasic.Strings.AscW(architecture) == 13 |
                (Microsoft.VisualBasic.Strings.AscW(architecture) >= 0x20 & Microsoft.VisualBasic.Strings.AscW(architecture) <= 0xD7FF) |
                (Microsoft.VisualBasic.Strings.AscW(architecture) >= 0xE000 & Microsoft.VisualBasic.Strings.AscW(architecture) <= 0xFFFD) |
                (Microsoft.VisualBasic.Strings.AscW(architecture) >= 0x10000 & Microsoft.VisualBasic.Strings.AscW(architecture) <= 0x10FFFF))
                {
                SB.Append(architecture);
                }
            }
        return SB.ToString();
        
    }
    }
