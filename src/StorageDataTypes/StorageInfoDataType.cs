/*
 * A byte-parser data type that serializes StorageInfo as four fields in a fixed order: a long key,
 * a type byte, an index byte and a string. It builds each field from a simple data type taken from
 * BaseLibrary. Reading, writing and change detection all go through the same four fields, so the
 * three methods must stay in step.
 */
using Sellerix.ByteParser;
using Sellerix.ByteParser.Base;
using Sellerix.ByteParser.DataTypes;
using Sellerix.ByteParser.DataTypes.Simple;
using Sellerix.Storage.DAL.Models;
using System;
using System.IO;
using System.Linq;

namespace Sellerix.Storage.Logic.StorageDataTypes
{
    public class StorageInfoDataType : Sellerix.ByteParser.DataTypes.BaseDataType<StorageInfo>
    {
        private readonly LongDataType _keyDataType = BaseLibrary.Long;
        private readonly ByteDataType _typeDataType = BaseLibrary.Byte;
        private readonly ByteDataType _indexDataType = BaseLibrary.Byte;
        private readonly StringDataType _textDataType = BaseLibrary.String;

        public override StorageInfo DefaultObject => new StorageInfo();

        /// <summary>
        /// The reported size is the sum of the four field sizes.
        /// </summary>
        public override byte Size => (byte)(_keyDataType.Size + _typeDataType.Size + _indexDataType.Size + _textDataType.Size);

        /// <summary>
        /// Fields are read in the same order WriteData writes them (key, type, index, text), so
        /// reordering either method corrupts every stored value.
        /// </summary>
        protected override StorageInfo Read(BinaryReader reader)
        {
            return new StorageInfo(
                _keyDataType.ReadData(reader),
                _typeDataType.ReadData(reader),
                _indexDataType.ReadData(reader),
                _textDataType.ReadData(reader));
        }

        public override void WriteData(BinaryWriter writer, StorageInfo data)
        {
            _keyDataType.WriteData(writer, data.StorageGridKey);
            _typeDataType.WriteData(writer, data.Type);
            _indexDataType.WriteData(writer, data.Index);
            // A null Text is written as an empty string, so it reads back as an empty string
            // rather than null.
            _textDataType.WriteData(writer, data.Text ?? string.Empty);
        }

        /// <summary>
        /// The fields are compared in order and the method returns on the first difference, so the
        /// text is compared only when the key, type and index all match.
        /// </summary>
        public override bool IsObjectsChanged(StorageInfo oldObj, StorageInfo newObj)
        {
            if (_keyDataType.IsObjectsChanged(oldObj.StorageGridKey, newObj.StorageGridKey))
            {
                return true;
            }

            if (_typeDataType.IsObjectsChanged(oldObj.Type, newObj.Type))
            {
                return true;
            }

            if (_indexDataType.IsObjectsChanged(oldObj.Index, newObj.Index))
            {
                return true;
            }

            return _textDataType.IsObjectsChanged(oldObj.Text, newObj.Text);
        }

        public override StorageInfo CustomParse(string value)
        {
            return new StorageInfo();
        }
    }
}
