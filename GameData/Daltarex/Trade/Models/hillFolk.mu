mesh body 0 0.5 0
