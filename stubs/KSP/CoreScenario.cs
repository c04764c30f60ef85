// Stand-in (game): scenario modules and message buttons now live in CoreGame.cs and CoreUI.cs.
