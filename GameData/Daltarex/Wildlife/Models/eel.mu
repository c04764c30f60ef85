mesh body 0 0 0
