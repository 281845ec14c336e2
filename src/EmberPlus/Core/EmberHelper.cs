/*
 * Converts Ember+ data between BER-encoded bytes, decoded EmberNode trees and indented XML text,
 * and reads a listening port from a config file. As an EmberApplicationInterface it is also the
 * node factory that XML import calls back into for application-defined types, so set and sequence
 * types resolve to CreateSet and CreateSequence. Byte decoding uses a separate
 * GlowApplicationInterface instead of this class, and GetGlowXml and GetXml both funnel through
 * GetXmlBody.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Reflection;

using EmberLib;
using EmberLib.Glow;
using EmberLib.Framing;
using EmberLib.Xml;
using BerLib;

namespace EmberPlus.Core
{
    public class EmberHelper : EmberApplicationInterface
    {
        /// <summary>
        /// Shared instance created at type initialization, so callers can use the helper without
        /// constructing their own.
        /// </summary>
        public static EmberHelper instance = new EmberHelper();

        /// <summary>
        /// 字节数组转换EmberNode
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public EmberNode ByteToEmberNode(IList<byte> bytes)
        {
            BerMemoryInput MemIn = new BerMemoryInput(bytes);
            EmberReader reader = new EmberReader(MemIn);
            // Decoding resolves application types through a fresh GlowApplicationInterface, not
            // through this class's CreateNodeFromReader.
            EmberNode node = EmberNode.Decode(reader, new GlowApplicationInterface());
            return node;
        }

        /// <summary>
        /// 字节数组转十六进制字符串
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public string BytesToString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte item in bytes)
            {
                // Each byte becomes two uppercase hex digits plus a space, so {0x0A, 0xFF} gives
                // "0A FF " before trimming.
                sb.AppendFormat("{0:X2} ", item);
            }
            // TrimEnd drops only the trailing separator, and an empty array yields an empty
            // string.
            return sb.ToString().TrimEnd();
        }

        public override EmberNode CreateNodeFromReader(uint type, BerReaderBase reader)
        {
            // The mask clears the top bit before matching, so 0x80000001 and 1 both select
            // CreateSet. Any other type returns null instead of a node.
            switch (type & 0x7FFFFFFFu)
            {
                case 1: return CreateSet(type, reader);
                case 2: return CreateSequence(type, reader);
                default: return null;
            }
        }

        public override EmberNode CreateNodeFromXml(uint type, BerTag tag, XmlReader reader)
        {
            // Same type mapping as CreateNodeFromReader, applied to nodes read from XML.
            switch (type & 0x7FFFFFFFu)
            {
                case 1: return CreateSet(type, tag, reader);
                case 2: return CreateSequence(type, tag, reader);
                default: return null;
            }
        }

        /// <summary>
        /// Ember节点转换为字节数组
        /// </summary>
        /// <param name="emberNode"></param>
        /// <returns></returns>
        public IList<byte> EmberNodeToByte(EmberNode emberNode)
        {
            this.GetXml(emberNode);
            BerMemoryOutput MemOut = new BerMemoryOutput();
            emberNode.Encode(MemOut);
            // The encoder writes its output into MemOut, and its Memory is returned as the byte
            // list.
            return MemOut.Memory;
        }

        /// <summary>
        /// 获取Glow节点XML文本
        /// </summary>
        /// <param name="glow">Glow节点</param>
        /// <returns></returns>
        public string GetGlowXml(GlowContainer glow)
        {
            return GetXml(glow);
        }

        /// <summary>
        /// 获取ember节点XML文本
        /// </summary>
        /// <param name="ember">Ember父节点</param>
        /// <returns></returns>
        public string GetXml(EmberNode ember)
        {
            return this.GetXmlBody((x) =>
            {
                XmlExport.Export(ember, x);
            });
        }

        public string GetXmlBody(Action<XmlWriter> export)
        {
            var builder = new StringBuilder();
            var settings = new XmlWriterSettings()
            {
                OmitXmlDeclaration = true,
                Indent = true,
                IndentChars = "  ",
            };

            // The writer is disposed before builder.ToString so that its buffered output is
            // flushed into the builder.
            using (var writer = XmlWriter.Create(builder, settings))
            {
                export(writer);
            }
            return builder.ToString();
        }

        /// <summary>
        /// XML文本转换EmberNode
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public EmberNode XmlToEmberNode(string xml)
        {
            using (StringReader textReader = new StringReader(xml))
            {
                using (XmlTextReader xmlReader = new XmlTextReader(textReader))
                {
                    // With no resolver, external resources that the XML references are not fetched
                    // while it is parsed.
                    xmlReader.XmlResolver = null;
                    // Passing this makes import call CreateNodeFromXml for application-defined
                    // types.
                    EmberNode node = XmlImport.Import(xmlReader, this);
                    return node;
                }
            }
        }

        /// <summary>
        /// 从端口文件中读取端口号
        /// </summary>
        /// <returns></returns>
        public int ReadPortByConfigure()
        {
            int port = 6666;
            string dirPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // OpenOrCreate creates an empty port.config beside the assembly if none exists, so a
            // first run reads nothing and falls back to 6666.
            FileStream fs = new FileStream(dirPath + "\\port.config", FileMode.OpenOrCreate);
            StreamReader sr = new StreamReader(fs);
            // Only the first line is read, and a null or empty result keeps the default port.
            string str = sr.ReadLine();
            fs.Close();//关闭资源  
            if (string.IsNullOrEmpty(str))
            {
                return port;
            }
            try
            {
                // A non-numeric line makes int.Parse throw, and the catch rethrows it to the
                // caller unchanged.
                port = int.Parse(str);
            }
            catch (Exception)
            {
                throw;
            }
            return port;
        }
    }
}
