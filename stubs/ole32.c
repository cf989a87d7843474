/* Stand-in for ole32.dll, the COM runtime that Windows has and Mono lacks. Mono's
 * Activator.CreateInstance of a COM class (the Windows Shell's Shell.Application) calls
 * CoCreateInstance and aborts the process when it fails or is missing. Here it hands back a bare
 * IUnknown object with no other interface, so the calls made on it fail as catchable exceptions. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_NOINTERFACE ((int32_t)0x80004002)

typedef struct Unknown Unknown;

typedef struct {
    int32_t (*QueryInterface)(Unknown *self, const void *iid, void **object);
    uint32_t (*AddRef)(Unknown *self);
    uint32_t (*Release)(Unknown *self);
} UnknownVtbl;

struct Unknown {
    const UnknownVtbl *vtbl;
    uint32_t references;
};

/* IID_IUnknown: {00000000-0000-0000-C000-000000000046} */
static const unsigned char iid_unknown[16] = {0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46};

static uint32_t add_ref(Unknown *self) { return ++self->references; }

static uint32_t release(Unknown *self)
{
    uint32_t left = --self->references;
    if (left == 0)
        free(self);
    return left;
}

static int32_t query_interface(Unknown *self, const void *iid, void **object)
{
    if (memcmp(iid, iid_unknown, sizeof iid_unknown) != 0) {
        *object = NULL;
        return E_NOINTERFACE;
    }
    add_ref(self);
    *object = self;
    return S_OK;
}

static const UnknownVtbl unknown_vtbl = {query_interface, add_ref, release};

int32_t CoCreateInstance(const void *clsid, void *outer, uint32_t context, const void *iid, void **object)
{
    Unknown *created = malloc(sizeof *created);
    (void)clsid; (void)outer; (void)context;
    created->vtbl = &unknown_vtbl;
    created->references = 1;
    int32_t result = query_interface(created, iid, object);
    release(created);
    return result;
}
