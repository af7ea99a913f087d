// Stand-in for the Apache POI DDF (Escher drawing record) classes that SessionHistoryDocWriter calls.
// Each record serializes as an 8-byte header (options, record id, body length) followed by its body,
// little-endian; the document writer of this stand-in reads the PNG blip back out of them.
using System.Buffers.Binary;

namespace org.apache.poi.ddf
{
    public abstract class EscherRecord
    {
        private short _recordId;
        private short _options;

        public void setRecordId(short recordId) => _recordId = recordId;
        public void setOptions(short options) => _options = options;
        protected void SetOptionsPart(int mask, int value) => _options = (short)((_options & ~mask) | (value & mask));

        protected abstract byte[] Body();

        public int getRecordSize() => 8 + Body().Length;

        public byte[] serialize()
        {
            var body = Body();
            var bytes = new byte[8 + body.Length];
            BinaryPrimitives.WriteInt16LittleEndian(bytes, _options);
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(2), _recordId);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), body.Length);
            body.CopyTo(bytes, 8);
            return bytes;
        }
    }

    /// <summary>A shape: its type in the instance bits, its id and flags.</summary>
    public class EscherSpRecord : EscherRecord
    {
        public const short RECORD_ID = unchecked((short)0xF00A);
        private int _shapeId;
        private int _flags;

        public void setShapeType(short type) => SetOptionsPart(0xFFF0, type << 4);
        public void setVersion(short version) => SetOptionsPart(0x000F, version);
        public void setShapeId(int shapeId) => _shapeId = shapeId;
        public void setFlags(int flags) => _flags = flags;

        protected override byte[] Body()
        {
            var body = new byte[8];
            BinaryPrimitives.WriteInt32LittleEndian(body, _shapeId);
            BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(4), _flags);
            return body;
        }
    }

    public sealed class EscherPropertyTypes
    {
        public static readonly EscherPropertyTypes BLIP__BLIPTODISPLAY = new(0x104);

        private EscherPropertyTypes(short id) => Id = id;

        internal short Id { get; }
    }

    public class EscherSimpleProperty(EscherPropertyTypes type, bool isBlipId, bool isComplex, int value)
    {
        internal short Id => unchecked((short)((ushort)type.Id | (isBlipId ? 0x4000 : 0) | (isComplex ? 0x8000 : 0)));
        internal int Value => value;
    }

    /// <summary>Shape options: the property count goes in the instance bits.</summary>
    public class EscherOptRecord : EscherRecord
    {
        public const short RECORD_ID = unchecked((short)0xF00B);
        private readonly List<EscherSimpleProperty> _properties = [];

        public void setVersion(short version) => SetOptionsPart(0x000F, version);

        public void addEscherProperty(EscherSimpleProperty property)
        {
            _properties.Add(property);
            SetOptionsPart(0xFFF0, _properties.Count << 4);
        }

        protected override byte[] Body()
        {
            var body = new byte[6 * _properties.Count];
            for (var index = 0; index < _properties.Count; index++)
            {
                BinaryPrimitives.WriteInt16LittleEndian(body.AsSpan(6 * index), _properties[index].Id);
                BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(6 * index + 2), _properties[index].Value);
            }
            return body;
        }
    }

    public class EscherContainerRecord : EscherRecord
    {
        public const short SP_CONTAINER = unchecked((short)0xF004);
        private readonly List<EscherRecord> _children = [];

        public void addChildRecord(EscherRecord child) => _children.Add(child);

        protected override byte[] Body() => _children.SelectMany(child => child.serialize()).ToArray();
    }

    /// <summary>A bitmap: 16-byte UID, a marker byte, then the picture file (PNG) bytes.</summary>
    public class EscherBitmapBlip : EscherRecord
    {
        public const short RECORD_ID_PNG = unchecked((short)0xF01E);
        private byte[] _uid = new byte[16];
        private byte _marker;
        private byte[] _pictureData = [];

        public void setUID(byte[] uid) => _uid = uid;
        public byte[] getUID() => _uid;
        public void setMarker(byte marker) => _marker = marker;
        public void setPictureData(byte[] pictureData) => _pictureData = pictureData;

        protected override byte[] Body() => [.. _uid, _marker, .. _pictureData];
    }

    /// <summary>
    /// A picture store entry: blip types, UID, tag, size, reference count, then the blip record.
    /// </summary>
    public class EscherBSERecord : EscherRecord
    {
        public const short RECORD_ID = unchecked((short)0xF007);
        public const int HeaderSize = 36;
        private byte _blipTypeWin32, _blipTypeMacOS;
        private byte[] _uid = new byte[16];
        private short _tag;
        private int _size, _ref;
        private EscherRecord? _blip;

        public void setBlipTypeWin32(byte type) => _blipTypeWin32 = type;
        public void setBlipTypeMacOS(byte type) => _blipTypeMacOS = type;
        public void setUid(byte[] uid) => _uid = uid;
        public void setTag(short tag) => _tag = tag;
        public void setSize(int size) => _size = size;
        public void setRef(int count) => _ref = count;
        public void setBlipRecord(EscherRecord blip) => _blip = blip;

        /// <summary>
        /// Bytes 28 to 35 of the 36-byte header are always left zero here. In POI's BSE record
        /// these bytes hold the delay offset, usage, name length and two unused bytes, and POI has
        /// setters for them; this stub has none.
        /// </summary>
        protected override byte[] Body()
        {
            var body = new byte[HeaderSize];
            body[0] = _blipTypeWin32;
            body[1] = _blipTypeMacOS;
            _uid.AsSpan(0, 16).CopyTo(body.AsSpan(2));
            BinaryPrimitives.WriteInt16LittleEndian(body.AsSpan(18), _tag);
            BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(20), _size);
            BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(24), _ref);
            return [.. body, .. _blip?.serialize() ?? []];
        }
    }
}
