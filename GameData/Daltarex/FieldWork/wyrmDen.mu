hoard_chest 0 0 6
