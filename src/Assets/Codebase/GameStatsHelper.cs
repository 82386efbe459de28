using System.Xml.Serialization;
using UnityEngine;

public class GameStatsHelper
{
    #region XML
    /// <summary>
    /// Serializes an object of type T in to an xml string
    /// </summary>
    /// <typeparam name="T">Any class type</typeparam>
    /// <param name="toSerialize">Object to serialize</param>
    /// <returns>A string that represents Xml, empty oterwise</returns>
    public static string SerializeToString<T>(T toSerialize)
    {
        XmlSerializer xmlSerializer = new XmlSerializer(toSerialize.GetType());
        System.IO.StringWriter textWriter = new System.IO.StringWriter();

        xmlSerializer.Serialize(textWriter, toSerialize);
        return textWriter.ToString();
    }

    /// <summary>
    /// Converts an xml formatted string into an object of type typeparamref name="T"
    /// </summary>
    /// <typeparam name="T">The type of object to deserialize</typeparam>
    /// <param name="toDeserialize">the xml string</param>
    /// <returns>A new object that is a different stae given the xml doc</returns>
    public static T DeserializeFromString<T>(string toDeserialize)
    {
        XmlSerializer xmlSerializer = new XmlSerializer(typeof(T));
        System.IO.StringReader textReader = new System.IO.StringReader(toDeserialize);

        T result = (T)xmlSerializer.Deserialize(textReader);
        return result;
    }

    #endregion
}
