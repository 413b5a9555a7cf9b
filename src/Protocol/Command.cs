/*
 * Package commands. Each is sent as its int32 position, with Login as 0, so reordering the members
 * changes the wire format.
 */
namespace Protocol
{
    enum Command
    {
        Login,
        ChooseGame,
        ChooseGameConfirm,
        AddGamerConfirm,
        UserIsReady,
        GameStart,
        UserDisconnect,
        StepPlayerNotify,
        GameEnd,
        CreateUnit,
        MoveUnits,
        BuildCanon,
        BuildDrill,
        BuildBarrak,
        ElectricityOff,
        BuyCore,
        TileLevelUp,
        TileLevelDown,
        CannonAttack,
        BuyTeleport
    }
}
