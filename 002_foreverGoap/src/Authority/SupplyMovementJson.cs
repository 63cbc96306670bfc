/*
 * Converts movement proofs to and from JSON. Commands carry a hasMovementProof flag and flat
 * fields named by prefix plus X, Y or Z. Receipts carry a nested movementProof object whose
 * positions have lowercase x, y and z. Any missing or non-numeric value throws
 * InvalidDataException.
 */
using forever.Goap.Execution;
using Newtonsoft.Json.Linq;

namespace forever.Goap.Authority;

public static class SupplyMovementJson
{
    public static void WriteCommand(JObject body, SupplyMovementProof? proof)
    {
        // The flag is written even when there is no proof, so readers find an explicit false.
        body["hasMovementProof"] = proof != null;
        if (proof == null) return;
        // A prefix of "requestedTarget" produces requestedTargetX, requestedTargetY and
        // requestedTargetZ.
        WritePosition(body, "requestedTarget", proof.RequestedTarget);
        WritePosition(body, "acceptedTarget", proof.AcceptedTarget);
        // ActualPosition is written under the "arrival" prefix, and ReadCommand reads it back from
        // that same prefix.
        WritePosition(body, "arrival", proof.ActualPosition);
        body["stoppingDistance"] = proof.StoppingDistance;
    }

    public static SupplyMovementProof? ReadCommand(JObject body)
    {
        // An absent flag means no proof. A flag that is present but not a boolean is rejected.
        if (body["hasMovementProof"] == null) return null;
        if (body["hasMovementProof"]!.Type != JTokenType.Boolean)
            throw new System.IO.InvalidDataException("Invalid movement proof flag.");
        if (!body.Value<bool>("hasMovementProof")) return null;
        return new SupplyMovementProof(ReadPosition(body, "requestedTarget"), ReadPosition(body, "acceptedTarget"),
            ReadPosition(body, "arrival"), RequiredNumber(body, "stoppingDistance"));
    }

    public static SupplyMovementProof? ReadReceipt(JObject body)
    {
        var token = body["movementProof"];
        // An explicit JSON null is treated the same as an absent proof.
        if (token == null || token.Type == JTokenType.Null) return null;
        var value = token as JObject ?? throw new System.IO.InvalidDataException("Invalid movement receipt.");
        // Receipts name the arrival point "actualPosition", unlike the "arrival" prefix used in
        // commands.
        return new SupplyMovementProof(ReadNestedPosition(value, "requestedTarget"), ReadNestedPosition(value, "acceptedTarget"),
            ReadNestedPosition(value, "actualPosition"), RequiredNumber(value, "stoppingDistance"));
    }

    private static SupplyPosition ReadNestedPosition(JObject body, string name)
    {
        var value = body[name] as JObject ?? throw new System.IO.InvalidDataException("Missing acknowledged position: " + name);
        return new SupplyPosition(RequiredNumber(value, "x"), RequiredNumber(value, "y"), RequiredNumber(value, "z"));
    }

    private static void WritePosition(JObject body, string prefix, SupplyPosition? position)
    {
        body[prefix + "X"] = position!.X;
        body[prefix + "Y"] = position.Y;
        body[prefix + "Z"] = position.Z;
    }

    private static SupplyPosition ReadPosition(JObject body, string prefix)
    {
        return new SupplyPosition(RequiredNumber(body, prefix + "X"), RequiredNumber(body, prefix + "Y"), RequiredNumber(body, prefix + "Z"));
    }

    private static double RequiredNumber(JObject body, string key)
    {
        // Integer and float tokens are both accepted. A numeric string such as "1.5" is rejected.
        if (body[key] == null || (body[key]!.Type != JTokenType.Float && body[key]!.Type != JTokenType.Integer))
            throw new System.IO.InvalidDataException("Missing movement proof value: " + key);
        return body[key]!.ToObject<double>();
    }
}
