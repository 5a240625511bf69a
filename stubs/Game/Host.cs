// Stand-in for the game's own assembly (Assembly-CSharp): what the Host page and the shared character actions touch
// (the local player's inventory slots and their sync payload).
using UnityEngine;

public partial class Player
{
    public BackpackSlot backpackSlot;
    public ItemSlot tempFullSlot;
}

public partial class BackpackSlot : ItemSlot { }

public partial class InventorySyncData : Zorro.Core.Serizalization.IBinarySerializable
{
    public InventorySyncData(ItemSlot[] slots, BackpackSlot backpackSlot, ItemSlot tempFullSlot) { }
}

namespace Zorro.Core.Serizalization
{
    public partial interface IBinarySerializable
    {
        /// <summary>Stand-in body: an empty payload (the stand-in slots carry no data to write).</summary>
        public static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable => Array.Empty<byte>();
    }
}
