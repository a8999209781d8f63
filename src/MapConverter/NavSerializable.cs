/*
 * Lets map parts read themselves from XML and write binary output.
 */
using System.IO;
using System.Xml.Linq;

namespace MapConverter
{
    interface NavSerializable
    {
        bool Load(XElement node);
        void Save(BinaryWriter writer);
    }
}
