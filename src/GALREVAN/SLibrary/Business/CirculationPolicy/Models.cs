namespace GALREVAN.SLibrary.Business.CirculationPolicy.Models;

public class CirculationPolicyRequestModel
{
    public string Name { get; set; }
    public int LoanDays { get; set; }
    /// <summary>How many times a loan may be renewed.</summary>
    public int MaxRenewals { get; set; }
    /// <summary>How many days each renewal adds to the due date.</summary>
    public int RenewalDays { get; set; }
}

public class CirculationPolicyQueryModel : KeywordQueryModel;
