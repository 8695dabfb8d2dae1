// Stand-in for the Sellerix.ByteParser assembly: the data types that write and read values with a
// BinaryWriter and BinaryReader, and the library that registers them by the type of object they
// handle.
using Sellerix.ByteParser.DataTypes.Simple;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Sellerix.ByteParser.Base
{
    public abstract class BaseDataType
    {
        public abstract Type ObjectType { get; }
    }
}

namespace Sellerix.ByteParser.DataTypes
{
    public abstract class BaseDataType<T> : Base.BaseDataType
    {
        public override Type ObjectType => typeof(T);

        public abstract T DefaultObject { get; }

        public abstract byte Size { get; }

        protected abstract T Read(BinaryReader reader);

        public abstract void WriteData(BinaryWriter writer, T data);

        public abstract bool IsObjectsChanged(T oldObj, T newObj);

        public abstract T CustomParse(string value);

        public T ReadData(BinaryReader reader)
        {
            return Read(reader);
        }
    }
}

namespace Sellerix.ByteParser.DataTypes.Simple
{
    /// <summary>
    /// A value that BinaryWriter and BinaryReader handle themselves; Size 0 means no fixed size.
    /// </summary>
    public abstract class SimpleDataType<T>(byte size, Func<BinaryReader, T> read, Action<BinaryWriter, T> write, Func<string, T> parse) : BaseDataType<T>
    {
        public override T DefaultObject => default!;

        public override byte Size => size;

        protected override T Read(BinaryReader reader) => read(reader);

        public override void WriteData(BinaryWriter writer, T data) => write(writer, data);

        public override bool IsObjectsChanged(T oldObj, T newObj) => !EqualityComparer<T>.Default.Equals(oldObj, newObj);

        public override T CustomParse(string value) => parse(value);
    }

    public class LongDataType() : SimpleDataType<long>(8, r => r.ReadInt64(), (w, d) => w.Write(d), long.Parse);

    public class ByteDataType() : SimpleDataType<byte>(1, r => r.ReadByte(), (w, d) => w.Write(d), byte.Parse);

    public class StringDataType() : SimpleDataType<string>(0, r => r.ReadString(), (w, d) => w.Write(d), s => s);
}

namespace Sellerix.ByteParser
{
    public static class BaseLibrary
    {
        private static readonly ConcurrentDictionary<Type, Base.BaseDataType> Registered =
            new ConcurrentDictionary<Type, Base.BaseDataType>();

        public static LongDataType Long { get; } = new LongDataType();

        public static ByteDataType Byte { get; } = new ByteDataType();

        public static StringDataType String { get; } = new StringDataType();

        public static void Add(Base.BaseDataType dataType)
        {
            Registered[dataType.ObjectType] = dataType;
        }

        public static DataTypes.BaseDataType<T> Get<T>()
        {
            return (DataTypes.BaseDataType<T>)Registered[typeof(T)];
        }
    }
}
