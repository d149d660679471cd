// Stand-in for the game's beds that are items (ShipItemBed, in Assembly-CSharp): a hammock or bed
// roll the player carries and sets down. The stand-in world has none; a mod may put one in a slot.
public class ShipItemBed : ShipItem
{
}
