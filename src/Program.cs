/*
 * Removes duplicate attributes from cutscene light objects in XML files named on the command line,
 * rewriting each file in place. Every Item element with type rage__cutfLightObject is scanned in
 * two places, its attributeList children and its cutfAttributes/Items entries, and names are
 * compared case-insensitively. For most names the first occurrence is kept and later ones are
 * dropped, but for "camera" the last occurrence wins. Removals from all light items are gathered
 * first and applied after scanning, and a file is saved only when something was removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace LightXmlFixup
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            foreach (var arg in args)
            {
                try
                {
                    var fileInfo = new FileInfo(arg);
                    if (!fileInfo.Exists)
                    {
                        Console.WriteLine($"Input file '{arg}' did not exist on disk, skipping.");
                        continue;
                    }
                    // Checked before loading because a file that can't be written back would be
                    // parsed for nothing.
                    if (fileInfo.IsReadOnly)
                    {
                        Console.WriteLine($"Input file '{arg}' is read only, skipping.");
                        continue;
                    }
                    // Shared by all light items in the file; elements are only removed after every
                    // enumeration ends, so the tree isn't changed while it is being walked.
                    IList<XElement> itemsToRemove = new List<XElement>();
                    var xmlDoc = XDocument.Load(arg);
                    // A document without a root element is skipped without any message or save.
                    if (xmlDoc.Root is null) continue;
                    var lightXmlItems = xmlDoc.Root.XPathSelectElements("//Item[@type='rage__cutfLightObject']");
                    foreach (var lightXmlElement in lightXmlItems)
                    {
                        var attrs = lightXmlElement.Element("attributeList");
                        if (attrs != null)
                        {
                            // Maps each name to the element currently kept; the comparer makes
                            // "Camera" and "camera" the same key, and a fresh set per item means
                            // duplicates are only detected within one list.
                            IDictionary<string, XElement> workingSet = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
                            foreach (var attrXml in attrs.Elements())
                            {
                                var attrName = attrXml.Name.LocalName;
                                // For camera A, then B, then C: A is queued when B arrives, B when
                                // C arrives, and C alone survives.
                                if (string.Equals(attrName, "camera", StringComparison.OrdinalIgnoreCase))
                                {
                                    if (workingSet.ContainsKey(attrName))
                                        itemsToRemove.Add(workingSet[attrName]);
                                    workingSet[attrName] = attrXml; // replace value
                                }
                                else if (workingSet.ContainsKey(attrName))
                                {
                                    // For any other name the later copy is queued and the first
                                    // one seen stays.
                                    itemsToRemove.Add(attrXml);
                                }
                                else
                                {
                                    workingSet[attrName] = attrXml;
                                }
                            }
                        }

                        var cutfAttrs = lightXmlElement.Element("cutfAttributes");
                        var cutfAttrsItems = cutfAttrs?.Element("Items");
                        if (cutfAttrsItems != null)
                        {
                            // Same rule as above, but the name is the text of each entry's Name
                            // child; entries without a Name child are never removed.
                            IDictionary<string, XElement> workingSet = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
                            foreach (var attrXml in cutfAttrsItems.Elements())
                            {
                                var nameXml = attrXml.Element("Name");
                                if (nameXml != null)
                                {
                                    var attrName = nameXml.Value;
                                    if (string.Equals(attrName, "camera", StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (workingSet.ContainsKey(attrName))
                                            itemsToRemove.Add(workingSet[attrName]);
                                        workingSet[attrName] = attrXml; // replace value
                                    }
                                    else if (workingSet.ContainsKey(attrName))
                                    {
                                        itemsToRemove.Add(attrXml);
                                    }
                                    else
                                    {
                                        workingSet[attrName] = attrXml;
                                    }
                                }
                            }
                        }
                    }
                    // The count printed next is the number of elements removed across the whole
                    // file, including 0.
                    foreach (var item in itemsToRemove)
                        item.Remove();
                    Console.WriteLine($"{itemsToRemove.Count} attribute(s) removed in file: '{arg}'");
                    if (itemsToRemove.Any())
                    {
                        Console.WriteLine($"Saving file '{arg}'");
                        // Overwrites the input path with the edited document.
                        xmlDoc.Save(arg);
                    }
                }
                catch (Exception ex)
                {
                    // A failure while loading, scanning or saving one file is printed and the loop
                    // moves on to the next argument.
                    Console.WriteLine($"Exception occurred processing file '{arg}', skipping.");
                    Console.WriteLine(ex.Message);
                }
            }
        }
    }
}
