/*
 * Payload for a partial update of a coordinator. Both members are nullable and stay null when left
 * out of the input.
 */
using System.Collections.Generic;
using Ixtalor.Core.Models.Agents.Api.Labels;
using Ixtalor.Core.Models.Agents.Types;

namespace Ixtalor.Core.Models.Agents.Api.Coordinators
{
    public class CoordinatorPatchViewModel
    {
        public CoordinatorState? State { get; set; }
        public IEnumerable<LabelPostViewModel>? Labels { get; set; }
    }
}
