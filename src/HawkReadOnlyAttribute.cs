/*
 * Empty PropertyAttribute subclass that serves purely as a field marker.
 */
using UnityEngine;
public class HawkReadOnlyAttribute : PropertyAttribute
{

}
