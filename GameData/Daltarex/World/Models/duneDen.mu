den 0 0 -20
fossil_denBones_a 0 0 10
mesh conform_path 0 0 -10
snap_post 0 0 25
