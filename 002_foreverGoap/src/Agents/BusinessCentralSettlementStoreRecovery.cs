namespace forever.Goap.Agents;
public sealed partial class BusinessCentralSettlementStore
{
}
