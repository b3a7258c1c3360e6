-- The Project865 database (SQLite): one table per entity, named as the entity without "CE", and the change history.
CREATE TABLE DRGTypeGroupEstimate865 (
    TransactionID INTEGER PRIMARY KEY AUTOINCREMENT,
    DRGTypeID INTEGER,
    MedicareProviderID TEXT,
    NumDischarges INTEGER,
    LOS REAL,
    RoomBoardCost REAL,
    ICUCost REAL,
    CCUCost REAL,
    OtherCost REAL,
    PharmacyCost REAL,
    SurgSupplyCost REAL,
    DMECost REAL,
    UsedDMECost REAL,
    PhysicalTherapyCost REAL,
    OccupationalTherapyCost REAL,
    SpeechTherapyCost REAL,
    InhalationCost REAL,
    BloodCost REAL,
    BloodAdminCost REAL,
    OperatingRoomCost REAL,
    LithographyCost REAL,
    CardiologyCost REAL,
    AnesthesiaCost REAL,
    LabCost REAL,
    RadiologyCost REAL,
    MRICost REAL,
    OutpatientServiceCost REAL,
    ERCost REAL,
    AmbulanceCost REAL,
    ProfessionalFeeCost REAL,
    OrganAcquisitionCost REAL,
    ESRDCost REAL,
    ClinicCost REAL,
    ImplantCost REAL,
    TotalCost REAL,
    ReimbursedAmount REAL,
    ReimbursedAmountNonZero REAL,
    ProfitLoss REAL
);

CREATE TABLE State865 (
    StateID INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    Acronym TEXT
);

CREATE TABLE City865 (
    CityID INTEGER PRIMARY KEY AUTOINCREMENT,
    Name TEXT,
    StateID INTEGER REFERENCES State865
);

CREATE TABLE Facility865 (
    FacilityID INTEGER PRIMARY KEY AUTOINCREMENT,
    MedicareID TEXT,
    CustomerID TEXT,
    CustomerIDFinal TEXT,
    CustomerIDNote TEXT,
    NameOld TEXT,
    Name TEXT,
    Address TEXT,
    CityID INTEGER REFERENCES City865
);

CREATE TABLE FacilityDRGType865 (
    FacilityDRGTypeID INTEGER PRIMARY KEY AUTOINCREMENT,
    FacilityID INTEGER REFERENCES Facility865,
    DRGTypeID INTEGER,
    Note TEXT
);

CREATE TABLE FacilityDRGTypeEstimate865 (
    TransactionID INTEGER PRIMARY KEY AUTOINCREMENT,
    FacilityDRGTypeID INTEGER REFERENCES FacilityDRGType865,
    Year INTEGER,
    AverageCost REAL,
    UnitSold INTEGER
);

CREATE TABLE FacilityCostGroupEstimate865 (
    TransactionID INTEGER PRIMARY KEY AUTOINCREMENT,
    FacilityID INTEGER REFERENCES Facility865,
    CostGroupID INTEGER,
    Year INTEGER,
    Adjustment REAL,
    Rank INTEGER,
    Quartile TEXT
);

CREATE TABLE FacilityGeneralEstimate865 (
    TransactionID INTEGER PRIMARY KEY AUTOINCREMENT,
    FacilityID INTEGER REFERENCES Facility865,
    Year INTEGER,
    DSHAdjustment REAL
);

-- The note of each save, with the entity's kind (its table) and key
CREATE TABLE History865 (
    HistoryID INTEGER PRIMARY KEY AUTOINCREMENT,
    Entity TEXT,
    EntityID INTEGER,
    Note TEXT,
    ChangedOn TEXT DEFAULT CURRENT_TIMESTAMP
);
