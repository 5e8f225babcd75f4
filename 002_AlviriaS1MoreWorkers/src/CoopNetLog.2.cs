using UnityEngine;

namespace Alviria.S1.MoreWorkers
{
}
