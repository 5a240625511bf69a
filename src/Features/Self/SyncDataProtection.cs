/*
 * Bounded format checks for sync RPC payloads. SyncDataProtection.ShouldBlock picks the byte[] or
 * float[] argument of a watched RPC, runs the matching SyncPayloadValidation check, and hands a
 * failing payload to NetworkProtectionDecision.Deny. The validators reject payloads over 262144
 * bytes or with NaN or infinite floats, and require declared counts to match the exact array
 * length. Inventory payloads are walked by InventoryReader, which throws FormatException at the
 * first short read, unknown value type, duplicate key, or nesting past depth 8, and that exception
 * becomes a false result.
 */
using System;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core.Serizalization;
using AfflictionType = Peak.Afflictions.Affliction.AfflictionType;

namespace TelvaRen.Features.Self
{
    internal static class SyncPayloadValidation
    {
        internal const int MaxPayloadBytes = 262144;

        public static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Layout is a 4-byte count then that many 4-byte floats; expectedCount 3 needs a 16-byte
        /// array whose three floats are all finite.
        /// </summary>
        public static bool FloatList(byte[] data, int expectedCount)
        {
            int count;
            if (!FixedList(data, 4, out count) || count != expectedCount) return false;
            for (int i = 0; i < count; i++)
                if (!IsFinite(BitConverter.ToSingle(data, 4 + i * 4))) return false;
            return true;
        }

        /// <summary>
        /// Layout is a 4-byte count then count fixed-size elements with nothing after; elementBytes
        /// 2 with a 10-byte array passes only if the count reads 3.
        /// </summary>
        public static bool FixedList(byte[] data, int elementBytes, out int count)
        {
            count = 0;
            // count stays 0 whenever the array is null, shorter than the count header, over the
            // size cap, or the element size is not positive.
            if (data == null || data.Length < 4 || data.Length > MaxPayloadBytes || elementBytes <= 0) return false;
            count = BitConverter.ToInt32(data, 0);
            return count >= 0 && count <= (data.Length - 4) / elementBytes && data.Length == 4L + (long)count * elementBytes;
        }

        /// <summary>
        /// Byte 0 is not inspected; a ushort count at bytes 1-2 is followed by 6-byte entries, so a
        /// count of 2 needs exactly 15 bytes.
        /// </summary>
        public static bool RunSettings(byte[] data, int settingCount)
        {
            if (data == null || data.Length < 3 || data.Length > MaxPayloadBytes) return false;
            ushort count = BitConverter.ToUInt16(data, 1);
            if (count > settingCount || data.Length != 3 + count * 6) return false;
            System.Collections.Generic.HashSet<ushort> seen = new System.Collections.Generic.HashSet<ushort>();
            for (int i = 0; i < count; i++)
            {
                ushort index = BitConverter.ToUInt16(data, 3 + i * 6);
                // Each entry's leading ushort index must be below settingCount and appear only
                // once.
                if (index >= settingCount || !seen.Add(index)) return false;
            }
            return true;
        }

        public static bool Inventory(byte[] data, int minimumSlots)
        {
            InventoryIdentity identity;
            return TryInventory(data, minimumSlots, false, out identity);
        }

        public static bool InventorySignature(byte[] data, int minimumSlots, out InventoryIdentity identity)
        {
            return TryInventory(data, minimumSlots, true, out identity);
        }

        /// <summary>
        /// Success requires the reader to consume every byte; leftover trailing bytes make the
        /// payload fail.
        /// </summary>
        private static bool TryInventory(byte[] data, int minimumSlots, bool capture, out InventoryIdentity identity)
        {
            identity = null;
            if (data == null || data.Length == 0 || data.Length > MaxPayloadBytes) return false;
            try
            {
                InventoryReader reader = new InventoryReader(data, capture);
                reader.ReadInventory(minimumSlots, 0);
                identity = reader.Identity;
                return reader.AtEnd;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Filled only by InventorySignature; records top-level slots only, with Guid.Empty for
        /// slots that carry no item bytes.
        /// </summary>
        internal sealed class InventoryIdentity
        {
            public readonly System.Collections.Generic.List<System.ValueTuple<ushort, Guid>> MainItems =
                new System.Collections.Generic.List<System.ValueTuple<ushort, Guid>>();
            public System.ValueTuple<ushort, Guid> Backpack;
        }

        private sealed class InventoryReader
        {
            private readonly byte[] _data;
            private readonly bool _capture;
            private readonly InventoryIdentity _identity;
            private int _position;

            public InventoryReader(byte[] data, bool capture)
            {
                _data = data;
                _capture = capture;
                _identity = capture ? new InventoryIdentity() : null;
            }

            public InventoryIdentity Identity { get { return _identity; } }
            public bool AtEnd { get { return _position == _data.Length; } }

            /// <summary>
            /// Layout: main slot count byte, the slots, one backpack slot, then a 4-byte count
            /// that, when nonzero, is followed by one more item block.
            /// </summary>
            public void ReadInventory(int minimumSlots, int depth)
            {
                // Caps recursion from value type 6 so nested inventories cannot exhaust the stack.
                if (depth > 8) throw new FormatException();
                byte mainCount = ReadByte();
                // Fewer main slots than the owner's slot count is malformed; nested inventories
                // pass 4 as the minimum.
                if (mainCount < minimumSlots) throw new FormatException();
                // Reads mainCount slots, as given by the header byte, before the separate
                // backpack slot.
                for (int i = 0; i < mainCount; i++)
                {
                    System.ValueTuple<ushort, Guid> item = ReadSlot(depth);
                    if (depth == 0) _identity?.MainItems.Add(item);
                }
                System.ValueTuple<ushort, Guid> backpack = ReadSlot(depth);
                if (depth == 0 && _identity != null) _identity.Backpack = backpack;
                Require(4);
                int itemDataCount = BitConverter.ToInt32(_data, _position);
                _position += 4;
                if (itemDataCount != 0) ReadItem(depth);
            }

            private System.ValueTuple<ushort, Guid> ReadSlot(int depth)
            {
                Require(2);
                ushort itemID = BitConverter.ToUInt16(_data, _position);
                _position += 2;
                Guid instanceId = Guid.Empty;
                // A slot id of ushort.MaxValue has no item bytes after it, so reading moves
                // straight to the next slot.
                if (itemID == ushort.MaxValue)
                {
                    return new System.ValueTuple<ushort, Guid>(itemID, instanceId);
                }
                Require(16);
                // The Guid is read without advancing; ReadItem's initial Skip(16) then steps over
                // those same 16 bytes.
                if (_capture) instanceId = new Guid(new ReadOnlySpan<byte>(_data, _position, 16));
                ReadItem(depth);
                return new System.ValueTuple<ushort, Guid>(itemID, instanceId);
            }

            private void ReadItem(int depth)
            {
                // Every item begins with 16 bytes that are skipped unchecked, followed by a count
                // byte of keyed entries.
                Skip(16);
                byte dataCount = ReadByte();
                System.Collections.Generic.HashSet<byte> keys = new System.Collections.Generic.HashSet<byte>();
                for (int i = 0; i < dataCount; i++)
                {
                    // A repeated key byte within one item is malformed.
                    if (!keys.Add(ReadByte())) throw new FormatException();
                    byte valueType = ReadByte();
                    // Each value type has a fixed size: 1 is 4 bytes, 3 is 1 byte, 2 and 5 carry a
                    // flag byte with 4 or 1 more bytes when nonzero, 4 and 7 are one or four
                    // finite floats.
                    switch (valueType)
                    {
                        case 1: Skip(4); break;
                        case 2: if (ReadByte() != 0) Skip(4); break;
                        case 3: Skip(1); break;
                        case 4: ReadFloat(); break;
                        case 5: if (ReadByte() != 0) Skip(1); break;
                        // Type 6 nests a whole inventory, with a minimum of 4 main slots, one
                        // level deeper.
                        case 6: ReadInventory(4, depth + 1); break;
                        case 7:
                            for (int component = 0; component < 4; component++) ReadFloat();
                            break;
                        default: throw new FormatException();
                    }
                }
            }

            private void ReadFloat()
            {
                Require(4);
                if (!IsFinite(BitConverter.ToSingle(_data, _position))) throw new FormatException();
                _position += 4;
            }

            private byte ReadByte()
            {
                Require(1);
                return _data[_position++];
            }

            private void Skip(int bytes)
            {
                Require(bytes);
                _position += bytes;
            }

            private void Require(int bytes)
            {
                // Compared as remaining length so the test cannot overflow the way _position +
                // bytes could.
                if (bytes > _data.Length - _position) throw new FormatException();
            }
        }
    }

    internal static class SyncDataProtection
    {
        /// <summary>
        /// RPC names outside this list are never blocked by this class.
        /// </summary>
        public static bool Watches(string method)
        {
            switch (method)
            {
                case "SyncStatusesRPC":
                case "SyncAfflictionsRPC":
                case "BeginIslandLoadRPC":
                case "SyncThornsRPC_Remote":
                case "SyncInventoryRPC":
                case "LoadIslandMaster":
                case "RPC_SyncRunSettings":
                case "RPC_SyncFakeItems":
                case "RPC_ApplyStatusesFromFloatArray":
                    return true;
                default:
                    return false;
            }
        }

        public static bool ShouldBlock(string method, object[] args, Photon.Realtime.Player sender, PhotonView view)
        {
            // Unwatched methods and payloads that fit are allowed; only a watched method with a
            // failing payload reaches Deny.
            if (!Watches(method) || Fits(method, args, view)) return false;
            return NetworkProtectionDecision.Deny("malformed_sync_data", "Malformed Sync Data", sender, view,
                method, "payload failed bounded PEAK format validation", true, true);
        }

        private static bool Fits(string method, object[] args, PhotonView view)
        {
            if (method == "RPC_ApplyStatusesFromFloatArray")
            {
                // Requires exactly one float[] argument; its length must equal the target's status
                // count when a CharacterAfflictions component is present.
                if (args == null || args.Length != 1 || !(args[0] is float[]))
                    return false;
                float[] floats = (float[])args[0];
                CharacterAfflictions afflictions = view ? view.GetComponent<CharacterAfflictions>() : null;
                if (afflictions && afflictions.currentStatuses != null &&
                    floats.Length != afflictions.currentStatuses.Length)
                    return false;
                foreach (float value in floats)
                    if (!SyncPayloadValidation.IsFinite(value)) return false;
                return true;
            }

            int index;
            switch (method)
            {
                // The checked byte[] is argument 2 for BeginIslandLoadRPC, argument 1 for
                // LoadIslandMaster, and argument 0 for the rest.
                case "BeginIslandLoadRPC": index = 2; break;
                case "LoadIslandMaster": index = 1; break;
                default: index = 0; break;
            }
            if (args == null || index >= args.Length || !(args[index] is byte[]))
                return false;
            byte[] data = (byte[])args[index];
            if (data.Length > SyncPayloadValidation.MaxPayloadBytes) return false;

            switch (method)
            {
                case "SyncStatusesRPC":
                {
                    CharacterAfflictions afflictions = view
                        ? view.GetComponent<CharacterAfflictions>() : null;
                    // Expected float count is the target's current status array length, or the
                    // STATUSTYPE value count when the target has none.
                    return SyncPayloadValidation.FloatList(data, afflictions && afflictions.currentStatuses != null
                        ? afflictions.currentStatuses.Length
                        : Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)).Length);
                }
                case "SyncThornsRPC_Remote":
                    int thorns;
                    // Thorns entries are 2 bytes each, and the count may not exceed
                    // ushort.MaxValue.
                    return SyncPayloadValidation.FixedList(data, 2, out thorns) && thorns <= ushort.MaxValue;
                case "RPC_SyncFakeItems":
                    int fakeWounds;
                    // Fake item entries are 4 bytes each with no further limit than the exact
                    // length match.
                    return SyncPayloadValidation.FixedList(data, 4, out fakeWounds);
                case "SyncInventoryRPC":
                    global::Player inventoryOwner = view
                        ? view.GetComponent<global::Player>() : null;
                    // Minimum slots come from the owning Player's itemSlots, or 0 when the view
                    // has no Player component.
                    return SyncPayloadValidation.Inventory(data, inventoryOwner?.itemSlots?.Length ?? 0);
                case "SyncAfflictionsRPC": return AfflictionsFit(data);
                // Reached by BeginIslandLoadRPC, LoadIslandMaster and RPC_SyncRunSettings, all
                // checked against the number of run settings.
                default: return SyncPayloadValidation.RunSettings(data, RunSettings.alphabetizedIndices.Length);
            }
        }

        private static bool AfflictionsFit(byte[] data)
        {
            if (data.Length < 4) return false;
            int count = BitConverter.ToInt32(data, 0);
            // At most 2048 afflictions, and the count may not need more than the remaining bytes
            // at 4 bytes per type id.
            if (count < 0 || count > 2048 || count > (data.Length - 4) / 4) return false;
            try
            {
                using (BinaryDeserializer deserializer = new BinaryDeserializer(data, Unity.Collections.Allocator.Temp))
                {
                    // Skips the count header already read, then reads and deserializes each
                    // affliction with the game's own code.
                    deserializer.ReadInt();
                    for (int i = 0; i < count; i++)
                    {
                        int value = deserializer.ReadInt();
                        // Type ids not defined in AfflictionType fail before any blank affliction
                        // is built.
                        if (!Enum.IsDefined(typeof(AfflictionType), value)) return false;
                        Affliction affliction = Affliction.CreateBlankAffliction((AfflictionType)value);
                        if (affliction == null) return false;
                        affliction.Deserialize(deserializer);
                    }
                    // Trailing bytes after the last affliction fail the check; any exception from
                    // deserialization also returns false.
                    return deserializer.position == data.Length;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
