//
// A simple class for reading and writing Xml profiles.
// This can do almost all the same things with Xml profiles as the Framework CLASSES do;
// it does them with less code, with simpler semantics.
//
//  Note -- Errors are returned as Exceptions from the called Methods.
//          Mainly this applies to Windows operations.
//          Everyting else simply returns a "better than nothing" process.

using System;
using System.Windows.Forms;
using System.Xml;
using System.Text;
using System.Collections.Specialized;

/// <summary>
/// Settings live under one section element below the document root; with simplePath set, an entry
/// like "a/b" names nested elements inside that section.
/// </summary>
public class XMLNetProfile
{
    public XmlDocument profileDocument;
    public string profileFileSpec;
    public string sectionName;
    public bool simplePath;

public XMLNetProfile(string profileFileSpec, string sectionName, bool simplePath)
{
    this.profileFileSpec = profileFileSpec;
    this.sectionName = sectionName;
    this.simplePath = simplePath;
    profileDocument = new XmlDocument();        //blank, initially
    // No resolver is set, so the profile's external references such as a DTD are not fetched when
    // it loads.
    profileDocument.XmlResolver = null;
}

public bool Load()
{
    bool result = true;
    try
    {
        // Only XmlException is caught; a missing file or an access error comes back to the caller
        // as an exception.
        profileDocument.Load(profileFileSpec);
    }
    catch (XmlException ex)
    {
        MessageBox.Show("Load Warning - " + ex.Message, "XMLNetProfile");
        result = false;
    }
    return result;
}

public bool Save()
{
    bool result = true;
    try
    {
        // UTF-8 keeps every character; the declaration is made to name it so the file loads back
        // the same.
        XmlDeclaration declaration = profileDocument.FirstChild as XmlDeclaration;
        if (declaration != null)
            declaration.Encoding = "utf-8";
        XmlTextWriter profileWriter = new XmlTextWriter(profileFileSpec, new UTF8Encoding(false));
        profileWriter.Formatting = Formatting.Indented;
        profileDocument.WriteContentTo(profileWriter);
        profileWriter.Close();
    }
    catch (XmlException ex)
    {
        MessageBox.Show("Save Warning - " + ex.Message, "XMLNetProfile");
        result = false;
    }
    return result;
}

public bool ReadBool(string entry, bool defaultValue)
{
    bool result;
    XmlNode node = FindEntry(entry);
    result = defaultValue;
    if (node != null)
        result = (node.InnerText == bool.TrueString);
    return result;
}

public bool ReadBool(string entry)          // OLD MS VB style
{
    bool result;
    XmlNode node = FindEntry(entry);
    result = false;
    if (node != null)
        result = (node.InnerText == bool.TrueString);
    return result;
}

public int ReadInt(string entry, int defaultValue)
{
    XmlNode node = FindEntry(entry);
    int result = defaultValue;
    // A present but non-numeric value throws FormatException instead of returning the default.
    if (node != null)
        result = Convert.ToInt32(node.InnerText);
    return result;
}

public int ReadInt(string entry)            // OLD MS VB style
{
    XmlNode node = FindEntry(entry);
    int result = 0;
    if (node != null)
        result = Convert.ToInt32(node.InnerText);
    return result;
}

public double ReadDouble(string entry, double defaultValue)
{
    double result;
    XmlNode node = FindEntry(entry);
    result = defaultValue;
    if (node != null)
        result = Convert.ToDouble(node.InnerText);
    return result;
}

public double ReadDouble(string entry)      // OLD MS VB style
{
    double result;
    XmlNode node = FindEntry(entry);
    result = 0;
    if (node != null)
        result = Convert.ToDouble(node.InnerText);
    return result;
}

public string ReadString(string entry, string defaultValue)
{
    XmlNode node = FindEntry(entry);
    string result = defaultValue;
    if (node != null)
        result = node.InnerText;
    return result;
}

public string ReadString(string entry)      // OLD MS VB style
{
    string result = "";
    XmlNode node = FindEntry(entry);
    if (node != null)
        result = node.InnerText;
    return result;
}

public void WriteBool(string entry, bool value)
{
    string strValue;
    bool strVar = value;
    strValue = strVar.ToString();
    SetEntry(entry, strValue);
}

public void WriteInt(string entry, int value)
{
    string strValue;
    int strVar = value;
    strValue =  strVar.ToString();
    SetEntry(entry, strValue);
}

public void WriteDouble(string entry, double value)
{
    string strValue;
    double strVar = value;
    strValue = strVar.ToString();
    SetEntry(entry, strValue);
}

public void WriteString(string entry, string value)
{
    SetEntry(entry, value);
}

public System.Xml.XmlNode FindEntry(string entry)
{
    //  if simplePath = true, the entry may contain a simple '/' separated path
    XmlNode node;
    XmlNode endNode;    //return node
    StringCollection nameSpace = new StringCollection();

    char[] charSepSlash = new char[]{'/'};

    // With nothing loaded, DocumentElement is null and every lookup returns null, so each read
    // falls back to its default.
    endNode = profileDocument.DocumentElement;
    nameSpace.Add(sectionName);
    if (simplePath)
        nameSpace.AddRange(entry.Split(charSepSlash));  //split on embedded '/' into multiple substrings
    else
        nameSpace.Add(entry);

    foreach (string deepName in nameSpace)
    {
        if (endNode != null)
        {
            node = endNode.FirstChild;
            // Only the first child with a matching name is taken; later duplicates are never
            // reached.
            while (node != null && node.Name != deepName)
                node = node.NextSibling;

            // Once one level is missing, endNode stays null through the remaining names, so a
            // partial path gives null.
            endNode = node;
        }
    }
    return endNode;
}

public void SetEntry(string entry, string innerText)
{
    //  if simplePath = true, the entry may contain a simple '/' separated path
    XmlNode node;
    XmlNode endNode;    //return node
    StringCollection nameSpace = new StringCollection();

    char[] charSepSlash = new char[] { '/' };

    endNode = profileDocument.DocumentElement;
    // An empty document gets a "profile" root, so a save works even without an earlier Load.
    if (endNode == null)
    {
        endNode = profileDocument.CreateElement("profile");
        profileDocument.AppendChild(endNode);
    }
    nameSpace.Add(sectionName);
    if (simplePath)
        nameSpace.AddRange(entry.Split(charSepSlash));  //split on embedded '/' into multiple substrings
    else
        nameSpace.Add(entry);

    foreach (string deepName in nameSpace)
    {
        node = endNode.FirstChild;
        while (node != null)
        {
            if (node.Name == deepName)
                break;
            node = node.NextSibling;
        }
        if (node == null)           // didn't find
        {
            // Each missing level is created in order; for example "axis/x" in section "s" builds
            // s, axis and x under the root.
            node = profileDocument.CreateElement(deepName);
            endNode.AppendChild(node);
        }
        endNode = node;
    }
    // Setting InnerText replaces any child elements of this node with plain text.
    endNode.InnerText = innerText;
}

} // eof: XMLNetProfile
