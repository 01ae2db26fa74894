/*
 * Loads XML documents from disk and replaces one named section under the root with serialized
 * objects. UsersDataManagerService reads through GetXmlDocumentAsync and GetElementsFromDocument.
 * It writes through SaveElementsToDocumentAsync, which reloads the file itself before saving.
 */
using System.Xml.Linq;
using Dormevan.Ui.Extensions;

namespace Dormevan.Ui.Services;

public class XmlWorkService
{
    public async Task<XDocument> GetXmlDocumentAsync(string documentPath)
    {
        // The reader is disposed when the method returns, after the document has been fully
        // loaded.
        using var fileReader = new StreamReader(documentPath);
        var xmlDocument = await XDocument.LoadAsync(fileReader, LoadOptions.None, CancellationToken.None);
        return xmlDocument;
    }


    public async Task SaveElementsToDocumentAsync<T>(string documentPath, string xmlRootName, IEnumerable<T> serializedElements)

    {
        try
        {
            var xDocument = await GetXmlDocumentAsync(documentPath);
            var elements = serializedElements.Select(serEl => serEl == null ? null : serEl.SerializeObjectToXml<T>()).ToList();
            // An empty sequence is refused; the ArgumentNullException is caught below and reported
            // as InvalidOperationException.
            if (!elements.Any())
            {
                throw new ArgumentNullException("Произошла ошибка при парсинге в XML формат");
            }
            // Removes every section with this name, so the new section replaces the old one
            // instead of being added as a duplicate.
            xDocument.Root?.Elements(xmlRootName).Remove();
            xDocument.Root?.Element(xmlRootName)?.Add(elements);
            xDocument.Root?.Add(new XElement(xmlRootName, elements));
            xDocument.Save(documentPath);
        }
        catch (IOException)
        {
            throw new InvalidOperationException("Произошла ошибка при сохранении документа");
        }
        catch (ArgumentNullException)
        {
            throw new InvalidOperationException("Произошла ошибка при сохранении документа");
        }
    }

    public IEnumerable<XElement>? GetElementsFromDocument(XDocument xDocument, string rootName)
    {
        var rootElement = xDocument.Root;
        var mainElements = rootElement?.Element(rootName);
        // Returns null when the root or the named section is missing; otherwise returns a
        // materialized list of that section's direct children.
        return mainElements?.Elements().ToList();
    }
}
