/*
 * Checks that an equipment request and response come back unchanged through their Encode and
 * Decode pair, and that a response hand carries the catalog's hand asset key for its item. It also
 * checks that a request naming an action outside the known set does not decode.
 */
using forever.Networking.Equipment;

namespace foreverNetworking.Tests;

public class EquipmentTests
{
    [Fact]
    public void RequestAndResponseSurviveEncodeDecode()
    {
        var request = new EquipmentRequest { Id = Guid.NewGuid(), Action = EquipmentKeys.Equip, SourceContainer = EquipmentKeys.Backpack, EntryNo = 2, Quantity = 1, Slot = EquipmentKeys.MainHand };
        var back = EquipmentRequest.Decode(request.Encode());
        Assert.Equal(request.Id, back.Id);
        Assert.Equal(EquipmentKeys.MainHand, back.Slot);

        var response = new EquipmentResponse { Id = request.Id, Action = EquipmentKeys.Equip, Success = true, Reason = "ok", CharacterId = Guid.NewGuid() };
        // The asset key comes from EquipmentCatalog rather than a literal, so the later check on
        // the decoded key also pins the catalog's mapping for Axe.
        response.Hands.Add(new EquipmentHand { Slot = EquipmentKeys.MainHand, ItemId = Guid.NewGuid(), ItemKey = "Axe", AssetKey = EquipmentCatalog.HandAssetKeyOf("Axe") });
        var decoded = EquipmentResponse.Decode(response.Encode());
        Assert.Equal("designer_axe_hand", decoded.Hands.Single().AssetKey);

        // Written by hand as raw JSON bytes; an unknown action must raise FormatException instead
        // of decoding into some default action.
        var unknown = System.Text.Encoding.UTF8.GetBytes("{\"id\":\"" + Guid.NewGuid() + "\",\"action\":\"teleport\"}");
        Assert.Throws<FormatException>(() => EquipmentRequest.Decode(unknown));
    }
}
