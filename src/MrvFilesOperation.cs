/*
 * Reads a mrv file as an XML-serialized ScanBoardProperty and hands back one property of it: the
 * flash topology or the irregular-cabinet flag. Each method deserializes the whole file on every
 * call, with XmlResolver set to null so no external resources are resolved. Both methods return
 * false when the file is missing or when any exception occurs, which is logged, and true
 * otherwise, so callers must check the return value before trusting the out value.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using Nova.LCT.GigabitSystem.Common;
using Nova.Correct.Log;
namespace BriraRia.Correct.LCTScannerCommunicate
{
    public class MrvFilesOperation
    {
        public MrvFilesOperation()
        {

        }
        public static bool DecryptionMrvFile(string mrvFilePath, out FlashTopology flashTopology)
        {
            // flashTopology stays null on every false return.
            flashTopology = null;
            if (!File.Exists(mrvFilePath))
            {
                return false;
            }
            XmlSerializer sz = null;
            StreamReader srs = null;
            try
            {
                sz = new XmlSerializer(typeof(ScanBoardProperty));

                srs = new StreamReader(mrvFilePath);

                ScanBoardProperty scanprop = (ScanBoardProperty)sz.Deserialize(XmlReader.Create(srs, new XmlReaderSettings { XmlResolver = null }));
                // Only the FlashPTopology property of the deserialized object is kept.
                flashTopology = scanprop.FlashPTopology;
                srs.Close();
                srs.Dispose();

            }
            catch (Exception ex)
            {
                ErrMessageWrite.OutputErrorString(ex.ToString());
                return false;
            }
            finally
            {
                // The reader is closed here as well, so it is released even when deserialization
                // throws.
                if (srs != null)
                {
                    srs.Close();
                    srs.Dispose();
                }
            }
            return true;
        }

        public static bool GetCabinetIsIrRegular(string mrvFilePath, out bool isIrRegular)
        {
            // Defaults to true, so on a false return the out value still reads as irregular.
            isIrRegular = true;
            if (!File.Exists(mrvFilePath))
            {
                return false;
            }
            XmlSerializer sz = null;
            StreamReader srs = null;
            try
            {
                sz = new XmlSerializer(typeof(ScanBoardProperty));

                srs = new StreamReader(mrvFilePath);

                ScanBoardProperty scanprop = (ScanBoardProperty)sz.Deserialize(XmlReader.Create(srs, new XmlReaderSettings { XmlResolver = null }));
                isIrRegular = scanprop.IsIrRegular;
                srs.Close();
                srs.Dispose();

            }
            catch (Exception ex)
            {
                ErrMessageWrite.OutputErrorString(ex.ToString());
                return false;
            }
            finally
            {
                if (srs != null)
                {
                    srs.Close();
                    srs.Dispose();
                }
            }
            return true;
        }

    }
}
