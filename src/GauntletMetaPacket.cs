/*
 * Carries one user's progression JSON with the run scope, user and seed, writing and reading the
 * fields in the same order.
 */
using System;
using UnityEngine.Networking;

namespace BazaarGauntlet;

internal sealed class GauntletMetaPacket : MessageBase
{
    internal NetworkInstanceId Scope;
    internal NetworkInstanceId User;
    internal ulong Seed;
    internal string Json;

    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(Scope);
        writer.Write(User);
        writer.Write(Seed);
        // Null is sent as empty text.
        writer.Write(Json ?? string.Empty);
    }

    public override void Deserialize(NetworkReader reader)
    {
        Scope = reader.ReadNetworkId();
        User = reader.ReadNetworkId();
        Seed = reader.ReadUInt64();
        Json = reader.ReadString();
        // Text over 4096 characters is rejected after reading, with a FormatException.
        if (Json.Length > 4096)
        {
            throw new FormatException("Oversized career packet.");
        }
    }
}
