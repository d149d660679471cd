// Stand-in for the game's chronometer (ShipItemClock, in Assembly-CSharp): an item that tells the
// time of day; mods add to it (an alarm) as components of their own on its object.
public class ShipItemClock : ShipItem
{
}
