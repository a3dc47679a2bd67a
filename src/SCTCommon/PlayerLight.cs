namespace SCTCommon;

internal static class PlayerLight
{
    // Seule la lumière autour du joueur change ; les lampes posées et la base
    // gardent la leur.
    public static void Scale(LightEmitter emitter, float factor)
    {
        if (emitter == null) return;
        Player player = Player.Instance;
        if (player == null) return;
        var own = emitter.gameObject;
        var theirs = player.gameObject;
        if (own == null || theirs == null || own.Pointer != theirs.Pointer) return;
        emitter.radius *= factor;
    }
}
