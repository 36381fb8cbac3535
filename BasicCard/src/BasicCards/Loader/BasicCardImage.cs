/*
 * Parses a compiled card image from a stream into named byte sections, a compiler version and an
 * optional certificate, all inside the constructor, then hands out copies or streams of those
 * sections. Parsing reads a signature tag and a total length from the header, then repeats name,
 * length and data blocks until that declared length is used up. Every low-level read is charged
 * against a running byte budget and throws an InvalidImage loader exception if the budget would go
 * negative. A VERS section is required and is checked against a minimum and maximum compiler
 * version unless the caller asked to ignore versions. The nested SectionData applies the same
 * budgeted reading to one section and reads addresses in a width that depends on the image's
 * compiler version.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace BasicCard.BasicCards.Loader {
    /// <summary>
    /// BasicCardImage represents a parsed rti/dti file.
    /// </summary>
    [CLSCompliant(true)]
    public class BasicCardImage
    {
        /// <summary>
        /// Reader over the image stream, used only while the constructor parses; multi-byte values
        /// come out little-endian, as BinaryReader reads them.
        /// </summary>
        private BinaryReader Reader;
        /// <summary>
        /// Bytes still allowed to be read from the image; each Read helper subtracts first and
        /// throws if the result is negative.
        /// </summary>
        private int RemainingBytes;
        private byte MinMajorVersion = 5;                            // Default (and min) compiler version 5.7
        private byte MinMinorVersion = 7;                            // Default (and min) compiler version 5.7
        private byte MaxMajorVersion = 8;                            // Default (and max) compiler version 8.80
        private byte MaxMinorVersion = 80;                           // Default (and max) compiler version 8.80
        /// <summary>
        /// Section data keyed by name; repeated names get numeric suffixes, and CERT is never
        /// stored here.
        /// </summary>
        private Dictionary<string, byte[]> sections;
        /// <summary>
        /// Stays null when the image has no CERT section or an empty one.
        /// </summary>
        private byte[] certificate;
        /// <summary>
        /// Stays 0 when there is no CERT section or its length is 0.
        /// </summary>
        private int certifiedCodeStart;
        /// <summary>
        /// Taken from byte 0 of the VERS section, the byte checked against the minimum major
        /// version.
        /// </summary>
        private byte majorVersion;
        private byte minorVersion;

        /// <summary>
        /// Major version number of image compiler as stored in the image.
        /// </summary>
        public int CompilerMajorVersion {
            get {
                return majorVersion;
            }
        }

        /// <summary>
        /// Minor version number of image compiler as stored in the image.
        /// </summary>
        public int CompilerMinorVersion {
            get {
                return minorVersion;
            }
        }

        /// <summary>
        /// An array of strings that name the data sections in the BasicCardImage.
        /// </summary>
        public string[] SectionNames {
            get {
                // Builds a new array on every call, so changes to it do not affect the stored
                // sections; order follows the dictionary's key enumeration.
                string[] list = new string[sections.Keys.Count];
                sections.Keys.CopyTo(list, 0);
                return list;
            }
        }

        /// <summary>
        /// Widens the accepted range to every possible byte value, so neither check in
        /// CheckVersionSection can fail.
        /// </summary>
        private void IgnoreVersions() {
            MinMinorVersion = 0;
            MinMajorVersion = 0;
            MaxMinorVersion = 255;
            MaxMajorVersion = 255;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <exception cref="BasicCardLoaderException">
        /// unable to load image.
        /// </exception>
        public BasicCardImage(System.IO.Stream imageStream)
            : this(imageStream, false)
        {
        }

        /// <summary>
        /// Constructor.
        /// <param name="ignoreVersion">If <b>true</b>, version mismatch between
        /// image and software will not generate any exceptions.</param>
        /// </summary>
        /// <exception cref="BasicCardLoaderException">
        /// unable to load image.
        /// </exception>
        public BasicCardImage(System.IO.Stream imageStream, bool ignoreVersion)
        {
            if (ignoreVersion)
            {
                // Must run before parsing, because the version check happens as soon as VERS is
                // read.
                IgnoreVersions();
            }

            // ASCII decoding makes each char from ReadChars consume exactly one byte, which the
            // 4-byte section names depend on.
            Reader = new BinaryReader(imageStream, Encoding.ASCII);

            sections = new Dictionary<string, byte[]>();

            // Leaves RemainingBytes at the total length declared in the header, which bounds the
            // loop below.
            ReadSignatureSection();
            bool versionFound = false;
            while (RemainingBytes > 0)
            {
                // Each section starts with a 4-character name followed by a 4-byte length.
                string sectionName = ReadSectionName();
                if (sectionName.Equals("CERT"))
                {
                    // CERT is parsed into the certificate fields and not added to the dictionary.
                    ReadCertSection();
                }
                else
                {
                    byte[] data = ReadSection();
                    if (sectionName.Equals("VERS"))
                    {
                        // A bad VERS section aborts the constructor right here, whatever follows
                        // it.
                        CheckVersionSection(data);
                        versionFound = true;
                    }
                    // Example: a second "CODE" section is stored as "CODE1" and a third as
                    // "CODE2"; if "CODE1" is already taken, the counter keeps rising until a free
                    // name is found.
                    if (sections.ContainsKey(sectionName))
                    {
                        string newName;
                        int i = 0;
                        do {
                            newName = (sectionName + (++i).ToString());
                        } while (sections.ContainsKey(newName));
                        sectionName = newName;
                    }
                    // VERS is stored too, so it appears in SectionNames.
                    sections.Add(sectionName, data);
                }
            }

            // If the image has no version section, it was probably created with
            // an obsolete version of the compiler
            if (!versionFound)
            {
                // Raised only after all sections are read, since VERS may come at any position.
                throw new BasicCardLoaderException("Invalid image file. No version section.", BasicCardLoaderException.ReasonEnum.InvalidImage);
            }
        }

        /// <summary>
        /// Obtain a data section as a <c>System.IO.Stream</c>. The section is
        /// identified by its name (a string). See the SectionNames property for the
        /// list of all available names.
        /// </summary>
        public Stream GetSectionStream(string name)
        {
            // An unknown name gives null rather than an exception, here and in GetSectionBytes and
            // GetSection.
            if (!sections.ContainsKey(name))
                return null;
            // Wraps the stored array itself, without the Clone that GetSectionBytes makes.
            return new MemoryStream(sections[name]);
        }

        /// <summary>
        /// Obtain a data section as a byte[]. The section is
        /// identified by its name (a string). See the SectionNames property for the
        /// list of all available names.
        /// </summary>
        public byte[] GetSectionBytes(string name)
        {
            if (!sections.ContainsKey(name))
                return null;
            // Returns a copy, so callers can change it without affecting the parsed image.
            return (byte[])sections[name].Clone();
        }

        /// <summary>
        /// Obtain a data section as a <c>SectionData</c>. The section is
        /// identified by its name (a string). See the SectionNames property for the
        /// list of all available names.
        /// </summary>
        public SectionData GetSection(string name)
        {
            // Each SectionData gets a fresh stream at position 0, so its Length is the full
            // section size.
            Stream sectionStream = GetSectionStream(name);
            if (sectionStream == null)
                return null;
            else
                return new SectionData(sectionStream, this);
        }

        /// <summary>
        /// Two-byte value read at the start of a non-empty CERT section; 0 when the section is
        /// missing or empty.
        /// </summary>
        public int CertifiedCodeStart {
            get {
                return certifiedCodeStart;
            }
        }

        /// <summary>
        /// certificate The array of bytes that make up the binary part of
        /// the digital signature of the re-certifiable code part.
        /// </summary>
        public byte[] Certificate {
            get {
                if (certificate == null)
                    return null;
                // Clones so callers cannot alter the stored certificate.
                return (byte[])certificate.Clone();
            }
        }

        private void ReadSignatureSection()
        {
            // Temporary budget that covers just the 4-byte tag and the 4-byte length after it.
            RemainingBytes = 8;
            string sectionName = ReadSectionName();
            // Only the tags ZCIF and ZCDF are accepted; anything else is rejected as not an image.
            if (!sectionName.Equals("ZCIF") && !sectionName.Equals("ZCDF"))
            {
                throw new BasicCardLoaderException("File is not a BasicCard image.", BasicCardLoaderException.ReasonEnum.InvalidImage);
            }
            // Replaces the temporary budget with the length declared in the header for the rest of
            // the image.
            RemainingBytes = ReadLong();
        }

        private void CheckVersionSection(byte[] data)
        {
            int sectionSize = data.Length;
            // The old-style version section: a two-byte value.
            if (sectionSize == 2)
            {
                // A 2-byte VERS section gets its own message, ahead of the general size check.
                throw new BasicCardLoaderException("Obsolete Image File -- please re-compile with compiler Version 4 or later", BasicCardLoaderException.ReasonEnum.InvalidImage);
            }

            // The new-style version section: four bytes.
            if (sectionSize != 4)
            {
                // Any size other than 4 (and other than 2, handled above) is invalid.
                throw new BasicCardLoaderException("Invalid image file.", BasicCardLoaderException.ReasonEnum.InvalidImage);
            }

            byte[] data1 = data;
            // Bytes 0 and 1 are kept as the reported compiler version and checked against the
            // minimum; bytes 2 and 3 are checked only against the maximum.
            majorVersion = data1[0];
            minorVersion = data1[1];

            // With the default minimum 5.7: bytes 5,6 fail (5 equals 5 and 6 is below 7), while
            // 5,7 and 6,0 pass.
            if (data1[0] < MinMajorVersion ||
                data1[0] == MinMajorVersion && data1[1] < MinMinorVersion)
            {
                throw new BasicCardLoaderException("Obsolete Image File -- please re-compile " +
                                                    "with compiler Version " + MinMajorVersion + "." + MinMinorVersion + " or later",
                                                    BasicCardLoaderException.ReasonEnum.ImageVersionNotSupported);
            }

            // With the default maximum 8.80: bytes 8,81 and 9,0 fail, while 8,80 passes.
            if (data1[2] > MaxMajorVersion ||
               data1[2] == MaxMajorVersion && data1[3] > MaxMinorVersion)
            {
                throw new BasicCardLoaderException("Unknown Image File version check if software update is available"
                                                   + " or use BasicCardLoader.IgnoreVersion().", BasicCardLoaderException.ReasonEnum.ImageVersionNotSupported);
            }
        }

        private void ReadCertSection()
        {
            // The CERT length is read here directly, not through ReadSection.
            int sectionLength = ReadLong();

            // No data in the certifiable area.
            if (sectionLength == 0)
            {
                certifiedCodeStart = 0;
                return;
            }

            // A non-empty section needs room for the 2-byte code start, so a length of 1 or a
            // negative length is rejected.
            if (sectionLength < 2)
            {
                throw new BasicCardLoaderException("Invalid image file.", BasicCardLoaderException.ReasonEnum.InvalidImage);
            }

            certifiedCodeStart = ReadInteger();
            // Example: a section length of 10 yields a 2-byte code start and 8 certificate bytes.
            certificate = ReadString(sectionLength - 2);
        }

        private string ReadSectionName()
        {
            // Four ASCII characters, charged as 4 bytes against RemainingBytes.
            return ReadRealString(4);
        }

        /// <summary>
        /// Reads names and skips whole sections until one matches; if none matches, a read
        /// eventually exceeds the budget and throws.
        /// </summary>
        private void SkipToSection(string Name)
        {
            while (true)
            {
                string sectionName = ReadSectionName();
                if (sectionName.Equals(Name))
                {
                    return;
                }
                SkipSection();
            }
        }

        private void SkipSection()
        {
            // The length is charged against the budget before any data is consumed, so an
            // oversized length fails before reading.
            int length = ReadLong();
            RemainingBytes -= length;
            if (RemainingBytes < 0)
            {
                throw new BasicCardLoaderException("Invalid image file.", BasicCardLoaderException.ReasonEnum.InvalidImage);
            }
            Reader.ReadBytes(length);
        }

        private byte ReadByte()
        {
            // The budget is lowered before reading, so reading one byte past the declared length
            // throws instead.
            RemainingBytes--;
            if (RemainingBytes < 0)
            {
                throw new BasicCardLoaderException("Invalid image file.", BasicCardLoaderException.ReasonEnum.InvalidImage);
            }
            return Reader.ReadByte();
        }

        private short ReadInteger()
        {
            RemainingBytes -= 2;
            if (RemainingBytes < 0)
            {
                throw new BasicCardLoaderException("Invalid image file.", BasicCardLoaderException.ReasonEnum.InvalidImage);
            }
            // Reads 2 bytes as a signed little-endian 16-bit value.
            return Reader.ReadInt16();
        }

        private int ReadLong()
        {
            RemainingBytes -= 4;
            if (RemainingBytes < 0)
            {
                throw new BasicCardLoaderException("Invalid image file.", BasicCardLoaderException.ReasonEnum.InvalidImage);
            }
            return Reader.ReadInt32();
        }

        /// <summary>
        /// Returns raw bytes; ReadRealString is the variant that yields a string.
        /// </summary>
        private byte[] ReadString(int nBytes)
        {
            RemainingBytes -= nBytes;
            if (RemainingBytes < 0)
            {
                throw new BasicCardLoaderException("Invalid image file.", BasicCardLoaderException.ReasonEnum.InvalidImage);
            }
            return Reader.ReadBytes(nBytes);
        }

        private string ReadRealString(int nBytes)
        {
            RemainingBytes -= nBytes;
            if (RemainingBytes < 0)
            {
                throw new BasicCardLoaderException("Invalid image file.", BasicCardLoaderException.ReasonEnum.InvalidImage);
            }
            char[] chars = Reader.ReadChars(nBytes);
            return new string(chars);
        }

        /// <summary>
        /// Reads a 4-byte length and then that many data bytes, charging both against the budget.
        /// </summary>
        private byte[] ReadSection()
        {
            int length = ReadLong();
            RemainingBytes -= length;
            if (RemainingBytes < 0)
            {
                throw new BasicCardLoaderException("Invalid image file.", BasicCardLoaderException.ReasonEnum.InvalidImage);
            }
            return Reader.ReadBytes(length);
        }

        /// <summary>
        /// The <b>SectionData</b> class is a vehicle to transport data sections
        /// out of an image file (see the <c>BasicCardImage</c> class). An object of
        /// <b>SectionData</b> thus uses a <c>System.IO.Stream</c> to take apart an image
        /// file section. The <b>ReadXXX</b> functions allow switching from
        /// reading bytes to reading strings or 16/32-bit binary integers.
        /// </summary>
        [CLSCompliant(true)]
        public class SectionData
        {
            /// <summary>
            /// Reader over this section's own stream, separate from the image reader.
            /// </summary>
            private BinaryReader Reader;
            /// <summary>
            /// Kept so ReadAddress can look up the compiler major version.
            /// </summary>
            private BasicCardImage image;
            /// <summary>
            /// Same budget scheme as the image reader, starting from the bytes left in the given
            /// stream.
            /// </summary>
            private int remainingBytes;
            private int length;

            internal SectionData(Stream stream, BasicCardImage image)
            {
                this.image = image;
                // The budget is whatever lies between the stream's current position and its end.
                this.remainingBytes = (int) (stream.Length - stream.Position);
                this.length = remainingBytes;
                Reader = new BinaryReader(stream, Encoding.ASCII);
            }

            /// <summary>
            /// Obtain total size of section in image file in bytes.
            /// </summary>
            public int Length
            {
                get{
                    return length;
                }
            }

            /// <summary>
            /// Obtain remaining size of section in image file in bytes.
            /// </summary>
            public int RemainingBytes {
                get {
                    return remainingBytes;
                }
            }

            /// <summary>
            /// Obtain the next byte from this data section. <b>RemainingBytes</b> is decremented.
            /// </summary>
            public byte ReadByte()
            {
                // Lowered first, so a read past the end of the section throws before the stream is
                // touched.
                remainingBytes--;
                if (remainingBytes < 0)
                {
                    throw new BasicCardLoaderException("Invalid image file.", BasicCardLoaderException.ReasonEnum.InvalidImage);
                }
                return Reader.ReadByte();
            }

            /// <summary>
            /// Obtain the next 16-bit integer number from this data section. 
            /// <b>RemainingBytes</b> is decremented by 2.
            /// </summary>
            public short ReadInteger()
            {
                remainingBytes -= 2;
                if (remainingBytes < 0)
                {
                    throw new BasicCardLoaderException("Invalid image file.", BasicCardLoaderException.ReasonEnum.InvalidImage);
                }
                return Reader.ReadInt16();
            }

            /// <summary>
            /// Obtain the next 32-bit integer number from this file section. 
            /// <b>RemainingBytes</b> is decremented by 4.
            /// </summary>
            public int ReadLong()
            {
                remainingBytes -= 4;
                if (remainingBytes < 0)
                {
                    throw new BasicCardLoaderException("Invalid image file.", BasicCardLoaderException.ReasonEnum.InvalidImage);
                }
                return Reader.ReadInt32();
            }

            /// <summary>
            /// Obtain the next address from this file section. An address is
            /// a 16-bit integer number prior to Version 8 and has the
            /// size of a <c>long</c> under Version 8 and thereafter.
            /// <b>RemainingBytes</b> is decremented by the size of the 
            /// address read.
            /// </summary>
            public int ReadAddress()
            {
                // Version 8 and later store addresses as 4 bytes; earlier versions use 2 bytes.
                if (image.CompilerMajorVersion >= 8)
                {
                    return ReadLong();
                }
                // The mask turns the signed 16-bit value into an unsigned one; for example, bytes
                // FF FF read as -1 become 65535.
                return (ReadInteger() & 0xffff);
            }

            /// <summary>
            /// Read a byte array of length <c>nBytes</c> from this file
            /// section. <b>RemainingBytes</b> is decremented by the length
            /// of the string.
            /// </summary>
            public byte[] ReadString(int nBytes)
            {
                // Returns raw bytes; ReadRealString is the string variant.
                remainingBytes -= nBytes;
                if (remainingBytes < 0)
                {
                    throw new BasicCardLoaderException("Invalid image file.", BasicCardLoaderException.ReasonEnum.InvalidImage);
                }
                return Reader.ReadBytes(nBytes);
            }

            /// <summary>
            /// Read a string (<c>System.String</c>) of length <c>nBytes</c> from
            /// this file section. <b>RemainingBytes</b> is decremented by the
            /// length of the string.
            /// </summary>
            public string ReadRealString(int nBytes)
            {
                remainingBytes -= nBytes;
                if (remainingBytes < 0)
                {
                    throw new BasicCardLoaderException("Invalid image file.", BasicCardLoaderException.ReasonEnum.InvalidImage);
                }
                // With ASCII decoding, nBytes characters consume exactly nBytes bytes, matching
                // the budget subtraction above.
                char[] chars = Reader.ReadChars(nBytes);
                return new string(chars);
            }
        }
    }
}
