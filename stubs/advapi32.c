/* Stand-in for advapi32.dll, a Windows DLL that this machine lacks: LookupAccountSidW names the
 * account of a SID S-1-22-1-uid, the usual SID of a Unix user, from the passwd database, in the
 * domain "Unix User". Built to libadvapi32.so. The SID comes as a 32-bit address, as a 32-bit
 * process passes it. */
#include <pwd.h>
#include <stdint.h>
#include <string.h>

static const char domain_name[] = "Unix User";

static void widen(uint16_t *to, const char *from)
{
	while ((*to++ = (unsigned char)*from++))
		;
}

int LookupAccountSidW(const uint16_t *system, uint32_t sid_address, uint16_t *name, uint32_t *name_size,
	uint16_t *domain, uint32_t *domain_size, int *use)
{
	const unsigned char *sid = (const unsigned char *)(uintptr_t)sid_address;
	struct passwd *account = NULL;
	uint32_t sub[2];
	size_t name_len, domain_len = sizeof domain_name - 1;

	if (sid && memcmp(sid, "\1\2\0\0\0\0\0\26", 8) == 0) {
		memcpy(sub, sid + 8, 8);
		if (sub[0] == 1)
			account = getpwuid(sub[1]);
	}
	if (!account) {
		/* a SID that can't be mapped: both buffers empty */
		if (name && *name_size)
			name[0] = 0;
		if (domain && *domain_size)
			domain[0] = 0;
		*name_size = *domain_size = 0;
		return 0;
	}
	name_len = strlen(account->pw_name);
	if (!name || !domain || *name_size <= name_len || *domain_size <= domain_len) {
		*name_size = (uint32_t)name_len + 1;
		*domain_size = (uint32_t)domain_len + 1;
		return 0;
	}
	widen(name, account->pw_name);
	widen(domain, domain_name);
	*name_size = (uint32_t)name_len;
	*domain_size = (uint32_t)domain_len;
	*use = 1;
	return 1;
}
