// The entities of Project865 that the service clients read and save (see CSCBase865 for how they are stored).
using System.Collections.Generic;
using Project865.Business.Entities.Generated;

namespace Project865.Business.Entities
{
    /// <summary>
    /// This named list is the TList of CSCDRGTypeGroupEstimate865, so that client's GetAll returns
    /// this type.
    /// </summary>
    public class CEDRGTypeGroupEstimate865s : List<CEDRGTypeGroupEstimate865>
    {
    }
}

namespace Project865.Business.Entities.Generated
{
    public class CEDRGTypeGroupEstimate865
    {
        /// <summary>
        /// The key is nullable, so null marks an estimate not yet saved. Save treats null like 0,
        /// inserts the row, and then sets the new key here.
        /// </summary>
        public int? TransactionID { get; set; }
        public int DRGTypeID { get; set; }
        public string MedicareProviderID { get; set; }
        public int NumDischarges { get; set; }
        /// <summary>
        /// SQLite returns stored numbers as long or double, and Fill turns them into decimal
        /// through Convert.ChangeType with the invariant culture.
        /// </summary>
        public decimal LOS { get; set; }
        public decimal RoomBoardCost { get; set; }
        public decimal ICUCost { get; set; }
        public decimal CCUCost { get; set; }
        public decimal OtherCost { get; set; }
        public decimal PharmacyCost { get; set; }
        public decimal SurgSupplyCost { get; set; }
        public decimal DMECost { get; set; }
        public decimal UsedDMECost { get; set; }
        public decimal PhysicalTherapyCost { get; set; }
        public decimal OccupationalTherapyCost { get; set; }
        public decimal SpeechTherapyCost { get; set; }
        public decimal InhalationCost { get; set; }
        public decimal BloodCost { get; set; }
        public decimal BloodAdminCost { get; set; }
        public decimal OperatingRoomCost { get; set; }
        public decimal LithographyCost { get; set; }
        public decimal CardiologyCost { get; set; }
        public decimal AnesthesiaCost { get; set; }
        public decimal LabCost { get; set; }
        public decimal RadiologyCost { get; set; }
        public decimal MRICost { get; set; }
        public decimal OutpatientServiceCost { get; set; }
        public decimal ERCost { get; set; }
        public decimal AmbulanceCost { get; set; }
        public decimal ProfessionalFeeCost { get; set; }
        public decimal OrganAcquisitionCost { get; set; }
        public decimal ESRDCost { get; set; }
        public decimal ClinicCost { get; set; }
        public decimal ImplantCost { get; set; }
        public decimal TotalCost { get; set; }
        public decimal ReimbursedAmount { get; set; }
        public decimal ReimbursedAmountNonZero { get; set; }
        public decimal ProfitLoss { get; set; }
    }

    public class CEState865
    {
        public int StateID { get; set; }
        public string Name { get; set; }
        public string Acronym { get; set; }
        /// <summary>
        /// GetAll creates every state with this empty array. The client fills it only if State865
        /// has a column named Cities, so the cities of a state are not loaded here.
        /// </summary>
        public CECity865[] Cities { get; set; } = new CECity865[0];
    }

    public class CECity865
    {
        public int CityID { get; set; }
        public string Name { get; set; }
        public int StateID { get; set; }
        /// <summary>
        /// This value comes from the alias that CSCCity865's select joins in from State865.Name.
        /// Save stores it only if City865 itself has a column of this name.
        /// </summary>
        public string StateIDName { get; set; }
    }

    public class CEFacility865
    {
        public int FacilityID { get; set; }
        public string MedicareID { get; set; }
        public string CustomerID { get; set; }
        public string CustomerIDFinal { get; set; }
        public string CustomerIDNote { get; set; }
        public string NameOld { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public int CityID { get; set; }
        /// <summary>
        /// The select of CSCFacility865 is SELECT * FROM Facility865, so City, State and the
        /// estimate arrays below are filled only by columns with these exact names; otherwise they
        /// stay null after GetAll.
        /// </summary>
        public CECity865 City { get; set; }
        public CEState865 State { get; set; }
        public CEFacilityDRGTypeEstimate865[] Estimates { get; set; }
        public CEFacilityDRGType865[] FacilityDRG_Types { get; set; }
        public CEFacilityCostGroupEstimate865[] CostGroupEstimates { get; set; }
        public CEFacilityGeneralEstimate865 GeneralEstimate { get; set; }
    }

    public class CEFacilityDRGType865
    {
        public int FacilityDRGTypeID { get; set; }
        public int FacilityID { get; set; }
        public int DRGTypeID { get; set; }
        public string Note { get; set; }
    }

    public class CEFacilityDRGTypeEstimate865
    {
        /// <summary>
        /// An int key of 0, its default, makes Save insert a new row and then store the assigned
        /// key here.
        /// </summary>
        public int TransactionID { get; set; }
        public int FacilityDRGTypeID { get; set; }
        public int Year { get; set; }
        public decimal AverageCost { get; set; }
        /// <summary>
        /// A NULL in the database leaves this null, because Fill skips NULL columns. Saving a null
        /// writes DBNull.
        /// </summary>
        public int? UnitSold { get; set; }
    }

    public class CEFacilityCostGroupEstimate865
    {
        public int TransactionID { get; set; }
        public int FacilityID { get; set; }
        public int CostGroupID { get; set; }
        public int Year { get; set; }
        public decimal Adjustment { get; set; }
        public int Rank { get; set; }
        public string Quartile { get; set; }
    }

    public class CEFacilityGeneralEstimate865
    {
        public int TransactionID { get; set; }
        public int FacilityID { get; set; }
        public int Year { get; set; }
        /// <summary>
        /// Like UnitSold, a null here round-trips as a database NULL.
        /// </summary>
        public decimal? DSHAdjustment { get; set; }
    }
}
