/*
 * Stores a circulation policy as its request model plus an Id and the owning application id.
 */
using GALREVAN.SLibrary.Business.CirculationPolicy.Models;

namespace GALREVAN.SLibrary.Entities.CirculationPolicy;

public class CirculationPolicyEntity : CirculationPolicyRequestModel, ITenantEntity
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
}
