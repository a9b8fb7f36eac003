/*
 * Stand-in for the pocket device's coredll.dll, built into libcoredll.so beside PPCMCheck.exe.
 * Only SipShowIM is called: on the device it shows (1) or hides (0) the software keyboard.
 * The desktop has no software keyboard, so it does nothing and returns success.
 */
int SipShowIM(int dwFlag)
{
	(void)dwFlag;
	return 1;
}
