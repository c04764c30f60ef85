market 0 0 -15
study 0 0 12
face 0 0 24
forge 0 0 36
vault 0 0 50
paddock 0 0 -40
light indoorLamp 0 2 -15
light streetLamp 0 4 0
animation gateOpen gateShut
