/*
 * Keeps a persisted running flag and, once at construction, works out whether the previous run
 * ended gracefully: a flag that is still true at startup means the last run never cleared it. For
 * this to work, callers set IsRunning to true after starting and back to false on a clean stop.
 */
using Foundation.Common.Data;
using Foundation.Common.Data.Persistence;
using Calnoren.Service.Common;
namespace VpnService
{
internal sealed class ServiceRunState : IGracefulChecker
{
	private readonly IValuable<bool> isRunningValue;
	private readonly bool isGraceful;

	public ServiceRunState(IDataContainer container)
	{
		KAMMKGDFPEKDGJOAIPMAODLCCDHFLNIJGEOJ.INCOHFKBFJJCCCJDAHALGLACNPNFBIDJCIDJ.OCCBBKEJGJPHCIKNHHFDJCFEKMLHHJDPPMNF();
        PNGGACGHMLCJJDCEILGAOMAIKCLOLCBLHDFF.JAHMFCBCGAMDLCNANBNMKCPFBGBNFHNKEJLI.LHPGIMFIOKCHCNMICGNGMBJGLFNAGINEJFIG<IDataContainer>(container, OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(1982));
		// A missing stored value reads as false, so the very first start counts as graceful.
		isRunningValue = container.Open(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(2004)).CreateValuable(OHLEINBPKGCFADMBGLHJGFFNGDHHPEEBLGLP.AGBEFAFKIBGIOHAHKCEDONLPOHEBDJGCNECG.FPOELELEPKHACOHJADHKFJFBGNGHBHFMJIFK(2012), false);
		// Captured once from the stored value; setting IsRunning later leaves IsGraceful unchanged
		// for the lifetime of this instance.
		isGraceful = !IsRunning;
	}

	public bool IsRunning
	{
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get
		{
			return isRunningValue.Value;
		}
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        set
		{
			isRunningValue.Value = value;
		}
	}

	public bool IsGraceful
	{
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        get
		{
			return isGraceful;
		}
	}
}}
