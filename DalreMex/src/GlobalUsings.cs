// Types the code uses by their simple name that live in the libraries.
global using Quadrant = EvsaTro.Quadrant;
global using Bracket = GarroLix.Revision.Bracket;
global using BracketHit = GarroLix.Revision.BracketHit;
