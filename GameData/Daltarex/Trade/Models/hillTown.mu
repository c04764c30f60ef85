market 0 0 -15
study 0 0 12
face 0 0 24
forge 0 0 36
vault 0 0 50
paddock 0 0 -40
