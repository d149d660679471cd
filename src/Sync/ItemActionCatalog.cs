/*
 * Lists the game item interaction entry points that sync depends on. Each entry is tied to a sync
 * domain and a short purpose. Inspect walks the list once against the game assembly and passes
 * each type name, method and parameter list to a PatchHookCatalog. Each entry also carries a
 * requirement message built from the current PatchHealth state of its domain.
 */
using SailwindCoop.Runtime;
namespace SailwindCoop.Sync
{
    internal static class ItemActionCatalog
    {
        /// <summary>
        /// Each route names a game type, a method, and optionally parameter type names. Only the
        /// crate and tobacco pack routes pass one, "GoPointer". A type with both OnAltActivate and
        /// OnAltHeld handlers gets one route per method. Domain is matched against PatchHealth,
        /// except "Local", which skips the check. Purpose is free text reused in the requirement
        /// message.
        /// </summary>
        internal static readonly Route[] Routes = new Route[]
        {
            new Route(new InteractionActionCatalog.Input("ShipItem","OnAltActivate"),"Shop","Shopkeeper.TryToSellItem; actor wallet/UI"),
            new Route(new InteractionActionCatalog.Input("ShipItemAxe","OnAltActivate"),"Shop","Purchase or select the local chopping target"),
            new Route(new InteractionActionCatalog.Input("ShipItemAxe","OnAltHeld"),"Item results","ChopItem consumes a target and creates registered firewood"),
            new Route(new InteractionActionCatalog.Input("ShipItemBed","OnAltActivate"),"Sleep","Addressed EnterBed lifecycle; unsold shop branch stays local"),
            new Route(new InteractionActionCatalog.Input("ShipItemBottle","OnAltActivate"),"Shop","Shopkeeper.TryToSellItem"),
            new Route(new InteractionActionCatalog.Input("ShipItemBottle","OnAltHeld"),"Items","Drink result; personal needs stay local"),
            new Route(new InteractionActionCatalog.Input("ShipItemBroom","OnAltActivate"),"Items","Broom pulse; actual Cleaner UV goes through Dirt textures"),
            new Route(new InteractionActionCatalog.Input("ShipItemChipLog","OnAltActivate"),"Instrument poses","Buffered bobber/rope and final state"),
            new Route(new InteractionActionCatalog.Input("ShipItemChipLog","OnAltHeld"),"Instrument poses","Buffered bobber/rope and final state"),
            new Route(new InteractionActionCatalog.Input("ShipItemClock","OnAltActivate"),"Special item visuals","Absolute lid target"),
            new Route(new InteractionActionCatalog.Input("ShipItemCrate","OnAltActivate",new[]{"GoPointer"}),"Local","Local crate UI; membership/unseal use dedicated hooks"),
            new Route(new InteractionActionCatalog.Input("ShipItemElixir","OnAltActivate"),"Item results","Consume after personal effect"),
            new Route(new InteractionActionCatalog.Input("ShipItemFishingRod","OnAltActivate"),"Instrument poses","Buffered bobber/line/fish visual; CollectFish via Items"),
            new Route(new InteractionActionCatalog.Input("ShipItemFishingRod","OnAltHeld"),"Instrument poses","Actual held bobber/line stream"),
            new Route(new InteractionActionCatalog.Input("ShipItemFoldable","OnAltActivate"),"Items","Absolute FoldableState"),
            new Route(new InteractionActionCatalog.Input("ShipItemFood","OnAltHeld"),"Items","EatFood consume; personal needs stay local"),
            new Route(new InteractionActionCatalog.Input("ShipItemHammer","OnAltActivate"),"Items","Target NailItem result"),
            new Route(new InteractionActionCatalog.Input("ShipItemHammer","OnAltHeld"),"Items","Target NailItem result"),
            new Route(new InteractionActionCatalog.Input("ShipItemKettle","OnAltActivate"),"Shop","Only unsold shop branch; recipe is T5"),
            new Route(new InteractionActionCatalog.Input("ShipItemKnife","OnAltActivate"),"Item results","CutFood compound lifecycle; typed FoodState"),
            new Route(new InteractionActionCatalog.Input("ShipItemLight","OnAltActivate"),"Lights","Light target; stable ID remains T2/T4"),
            new Route(new InteractionActionCatalog.Input("ShipItemOakum","OnAltActivate"),"Item results","Compound hull delta/resource"),
            new Route(new InteractionActionCatalog.Input("ShipItemOar","OnAltActivate"),"Items","Local stroke reset; force captured by no-arg held hook"),
            new Route(new InteractionActionCatalog.Input("ShipItemOar","OnAltHeld"),"Items","Actual rowing impulse"),
            new Route(new InteractionActionCatalog.Input("ShipItemPipe","OnAltHeld"),"Item simulation","Personal smoke, ordered resource/content state"),
            new Route(new InteractionActionCatalog.Input("ShipItemQuadrant","OnAltActivate"),"Special item visuals","Absolute inspecting target"),
            new Route(new InteractionActionCatalog.Input("ShipItemRandomElixir","OnAltActivate"),"Item results","Consume after local RNG; shared rainbow result"),
            new Route(new InteractionActionCatalog.Input("ShipItemSoup","OnAltActivate"),"Shop","Only unsold shop branch; recipe/drink is T5"),
            new Route(new InteractionActionCatalog.Input("ShipItemSoup","OnAltHeld"),"Item results","Compound soup use/recipe"),
            new Route(new InteractionActionCatalog.Input("ShipItemSpyglass","OnAltActivate"),"Special item visuals","Lowered toggle; zoom via OnScroll"),
            new Route(new InteractionActionCatalog.Input("ShipItemTobaccoPack","OnAltActivate",new[]{"GoPointer"}),"Item results","CutPack compound lifecycle; created tobacco gets ids"),
            new Route(new InteractionActionCatalog.Input("ShipItemTotem","OnAltHeld"),"Item results","FinishCast shared effect/resource"),
        };
        /// <summary>
        /// One immutable table entry. Domain doubles as the PatchHealth key that Inspect looks up.
        /// </summary>
        internal sealed class Route
        {
            internal readonly InteractionActionCatalog.Input Input;
            internal readonly string Domain;
            internal readonly string Purpose;
            internal Route(InteractionActionCatalog.Input input,string domain,string purpose){Input=input;Domain=domain;Purpose=purpose;}
        }
        /// <summary>
        /// Builds a new catalog on every call and reads PatchHealth at the time of the call. Call
        /// it after domain health has been recorded, or every non-Local route is reported as
        /// unhealthy.
        /// </summary>
        internal static PatchHookCatalog Inspect(System.Reflection.Assembly game)
        {
            PatchHookCatalog r=new PatchHookCatalog();
            foreach(var x in Routes)
            {
                // The requirement is chosen in three ways. An empty Domain passes Purpose alone.
                // "Local", or a domain whose state is Ok, gives null. Any other state gives a
                // message: a Shop route with unhealthy hooks yields "required Shop hooks not
                // healthy; Shopkeeper.TryToSellItem".
                string req = x.Domain=="" ? x.Purpose : (x.Domain=="Local" || PatchHealth.StateOf(x.Domain)==PatchHealthState.Ok ? null : "required "+x.Domain+" hooks not healthy; "+x.Purpose);
                // Assembly.GetType returns null rather than throwing when the name is not found.
                // The name is passed separately, so InspectNames still receives which type was
                // expected.
                r.InspectNames(game.GetType(x.Input.TypeName),x.Input.TypeName,x.Input.Method,x.Input.Parameters,req);
            }
            return r;
        }
    }
}
