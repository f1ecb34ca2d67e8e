/*
 * Converts PlayerSorceryData to and from UTF-8 JSON with the data-contract serializer. Copy makes
 * a deep copy by running a full round trip through both methods.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ElbeTec.Progression;

public static class SorceryDataCodec {
    public static string Serialize(PlayerSorceryData data) {
        using MemoryStream stream = new();
        new DataContractJsonSerializer(typeof(PlayerSorceryData)).WriteObject(stream, data);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public static PlayerSorceryData Deserialize(string json, out bool repaired) {
        PlayerSorceryData data;
        using (MemoryStream stream = new(Encoding.UTF8.GetBytes(json)))
            data = (PlayerSorceryData)new DataContractJsonSerializer(typeof(PlayerSorceryData)).ReadObject(stream);
        repaired = false;
        // Matches one exact shape: version 2, initiated, slot 1 active, tier 1, with slots,
        // learned abilities and abilities all null. It restores a single slot with id 1, an empty
        // learned list and empty modifiers, and sets repaired for the caller to log. Any other
        // shape, including a null result, is returned unchanged.
        if (data is { version: 2, initiated: true, activeSlot: 1, highestUnlockedMarkTier: 1,
                   slots: null, learnedAbilities: null, abilities: null }) {
            data.slots = [new AbilitySlotState { id = 1 }];
            data.learnedAbilities = [];
            data.abilities = new AbilityModifiers();
            repaired = true;
        }
        return data;
    }

    public static PlayerSorceryData Copy(PlayerSorceryData data) =>
        Deserialize(Serialize(data), out _);
}
