{
  "Flowsheet": "Main",
  "License": "MULTICASE-DEMO-LICENSE",
  "Objects": [
    {
      "Name": "Feed", "Type": "Material Stream", "Category": "Streams",
      "Variables": [
        { "Name": "Temperature", "Value": "25", "IsDependent": false, "PhysicalType": "Temperature", "Units": "C" },
        { "Name": "Pressure", "Value": "101.3", "IsDependent": false, "PhysicalType": "Pressure", "Units": "kPa" },
        { "Name": "Master Comp Mole Frac", "Value": "0.5", "IsDependent": true, "PhysicalType": "MoleFraction" },
        { "Name": "Phase Comp Mole Frac.Vapour", "Value": "0.7", "IsDependent": true, "PhysicalType": "MoleFraction" },
        { "Name": "Phase Comp Mole Frac.Liquid", "Value": "0.3", "IsDependent": true, "PhysicalType": "MoleFraction" }
      ]
    },
    {
      "Name": "Heater", "Type": "Heater", "Category": "UnitOps",
      "Variables": [ { "Name": "Duty", "Value": "50", "IsDependent": false, "PhysicalType": "HeatFlow", "Units": "kW" } ]
    },
    {
      "Name": "Column", "Type": "Distillation", "Category": "UnitOps",
      "Variables": [ { "Name": "Reflux Ratio", "Value": "2", "IsDependent": false, "PhysicalType": "Ratio" } ],
      "Children": [
        {
          "Name": "Tray", "Type": "Tray Section", "Category": "UnitOps",
          "Variables": [ { "Name": "Temperature", "Value": "80", "IsDependent": false, "PhysicalType": "Temperature", "Units": "C" } ]
        }
      ]
    },
    {
      "Name": "Product", "Type": "Material Stream", "Category": "Streams",
      "Variables": [ { "Name": "Temperature", "Value": "120", "IsDependent": true, "PhysicalType": "Temperature", "Units": "C" } ]
    }
  ],
  "Connections": [ { "From": "Feed", "To": "Heater" }, { "From": "Heater", "To": "Product" }, { "From": "Product", "To": "Column" } ]
}
