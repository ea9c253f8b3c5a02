/*
 * Stand-in for the two user32.dll calls of the packet viewer (dlgPacketViewer.cs): SendMessageA with
 * EM_SETCHARFORMAT, which colours the selected bytes, and LockWindowUpdate. The Windows API is not rebuilt
 * here: both report success and draw nothing. Built as libuser32.so, mapped by NmExtension.dll.config.
 */
#include <stdint.h>

intptr_t SendMessageA(void *hWnd, uint32_t msg, uint32_t wParam, void *lParam)
{
	(void)hWnd; (void)msg; (void)wParam; (void)lParam;
	return 1;
}

int LockWindowUpdate(void *hWndLock)
{
	(void)hWndLock;
	return 1;
}
