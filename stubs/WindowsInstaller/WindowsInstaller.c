/* Stand-in for the Windows Installer, which does not exist on Linux: ole32.dll's CoCreateInstance
 * with the Installer, Database, View and Record COM objects that WindowsInstaller.cs declares, and
 * msi.dll's MsiGetProductInfo and MsiGetProperty. Built into both build/ole32.dll and
 * build/msi.dll; the database work is done by libmsi. A failure returns a failing HRESULT, which
 * the caller sees as a COMException. */
#include <libmsi.h>
#include <stdlib.h>
#include <string.h>

#define S_OK 0
#define E_NOINTERFACE 0x80004002
#define E_FAIL 0x80004005
#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608

typedef struct
{
	guint32 data1;
	guint16 data2, data3;
	guint8 data4[8];
} GUID;

/* {00000000-0000-0000-C000-000000000046} is IUnknown; the Windows Installer's interfaces differ
 * only in the first field. */
#define INSTALLER_GUID(n) { n, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } }
static const GUID IID_IUnknown = INSTALLER_GUID(0x00000000);
static const GUID IID_Installer = INSTALLER_GUID(0x000C1090);
static const GUID IID_Record = INSTALLER_GUID(0x000C1093);
static const GUID IID_View = INSTALLER_GUID(0x000C109C);
static const GUID IID_Database = INSTALLER_GUID(0x000C109D);

/* One layout for the four objects: the vtable, the reference count, the interface it answers
 * to, and the libmsi object behind it (none for the Installer). */
typedef struct Object
{
	void **vtable;
	int refs;
	const GUID *iid;
	gpointer lib;
} Object;

static unsigned int result_of(GError *error)
{
	if (error == NULL)
		return S_OK;
	g_error_free(error);
	return E_FAIL;
}

static int QueryInterface(Object *self, const GUID *iid, void **result)
{
	if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(iid, self->iid, sizeof(GUID)) != 0)
	{
		*result = NULL;
		return E_NOINTERFACE;
	}
	self->refs++;
	*result = self;
	return S_OK;
}

static int AddRef(Object *self)
{
	return ++self->refs;
}

static int Release(Object *self)
{
	int refs = --self->refs;
	if (refs == 0)
	{
		if (self->lib != NULL)
			g_object_unref(self->lib);
		free(self);
	}
	return refs;
}

static Object *new_object(void **vtable, const GUID *iid, gpointer lib)
{
	Object *self = malloc(sizeof(Object));
	self->vtable = vtable;
	self->refs = 1;
	self->iid = iid;
	self->lib = lib;
	return self;
}

static int Record_get_StringData(Object *self, int field, char **result)
{
	char *value = libmsi_record_get_string(self->lib, field);
	/* glib allocates with malloc, so Mono's free() of the returned string is right. */
	*result = value != NULL ? value : strdup("");
	return S_OK;
}

static int Record_set_StringData(Object *self, int field, const char *value)
{
	return libmsi_record_set_string(self->lib, field, value) ? S_OK : E_FAIL;
}

static int Record_get_IntegerData(Object *self, int field, int *result)
{
	*result = libmsi_record_get_int(self->lib, field);
	return S_OK;
}

static void *record_vtable[] = { QueryInterface, AddRef, Release,
	Record_get_StringData, Record_set_StringData, Record_get_IntegerData };

static int View_Execute(Object *self, Object *params)
{
	GError *error = NULL;
	libmsi_query_execute(self->lib, params != NULL ? params->lib : NULL, &error);
	return result_of(error);
}

static int View_Fetch(Object *self, Object **result)
{
	GError *error = NULL;
	LibmsiRecord *record = libmsi_query_fetch(self->lib, &error);
	*result = record != NULL ? new_object(record_vtable, &IID_Record, record) : NULL;
	return result_of(error);
}

static int View_Close(Object *self)
{
	GError *error = NULL;
	libmsi_query_close(self->lib, &error);
	return result_of(error);
}

static void *view_vtable[] = { QueryInterface, AddRef, Release, View_Execute, View_Fetch, View_Close };

static int Database_OpenView(Object *self, const char *sql, Object **result)
{
	GError *error = NULL;
	LibmsiQuery *query = libmsi_query_new(self->lib, sql, &error);
	*result = query != NULL ? new_object(view_vtable, &IID_View, query) : NULL;
	return result_of(error);
}

static void *database_vtable[] = { QueryInterface, AddRef, Release, Database_OpenView };

/* Only the read-only mode is declared, so every database is opened read-only. */
static int Installer_OpenDatabase(Object *self, const char *path, int mode, Object **result)
{
	GError *error = NULL;
	LibmsiDatabase *database = libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, &error);
	*result = database != NULL ? new_object(database_vtable, &IID_Database, database) : NULL;
	return result_of(error);
}

static int Installer_CreateRecord(Object *self, int count, Object **result)
{
	*result = new_object(record_vtable, &IID_Record, libmsi_record_new(count));
	return S_OK;
}

static void *installer_vtable[] = { QueryInterface, AddRef, Release,
	Installer_OpenDatabase, Installer_CreateRecord };

/* Called as the library declares it under Mono: the interface pointer is the return value. */
void *CoCreateInstance(const GUID *clsid, void *outer, unsigned int context, const GUID *iid)
{
	if (memcmp(clsid, &IID_Installer, sizeof(GUID)) != 0)
		return NULL;
	return new_object(installer_vtable, &IID_Installer, NULL);
}

/* Copies a value out as msi.dll does: the length in characters without the null, and
 * ERROR_MORE_DATA when the buffer cannot hold the value and its null. */
static unsigned int copy_out(const char *value, char *buffer, int *length)
{
	int needed = strlen(value);
	unsigned int result = needed < *length ? ERROR_SUCCESS : ERROR_MORE_DATA;
	if (result == ERROR_SUCCESS)
		strcpy(buffer, value);
	*length = needed;
	return result;
}

static char *product_code(const char *package)
{
	char *code = NULL;
	LibmsiDatabase *database = libmsi_database_new(package, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
	LibmsiQuery *query = database != NULL ? libmsi_query_new(database,
		"SELECT `Value` FROM `Property` WHERE `Property` = ?", NULL) : NULL;
	if (query != NULL)
	{
		LibmsiRecord *params = libmsi_record_new(1);
		LibmsiRecord *record = NULL;
		libmsi_record_set_string(params, 1, "ProductCode");
		if (libmsi_query_execute(query, params, NULL))
			record = libmsi_query_fetch(query, NULL);
		if (record != NULL)
		{
			code = libmsi_record_get_string(record, 1);
			g_object_unref(record);
		}
		g_object_unref(params);
		g_object_unref(query);
	}
	if (database != NULL)
		g_object_unref(database);
	return code;
}

/* The Windows Installer keeps a copy of each installed package in WINDIR's folder Installer:
 * the installed product is the package there whose ProductCode is the one asked. */
unsigned int MsiGetProductInfo(const char *product, const char *property, char *buffer, int *length)
{
	unsigned int result = ERROR_UNKNOWN_PRODUCT;
	char *folder;
	GDir *dir;
	const char *name;
	if (strcmp(property, "LocalPackage") != 0)
		return ERROR_UNKNOWN_PROPERTY;
	folder = g_build_filename(g_getenv("WINDIR") != NULL ? g_getenv("WINDIR") : "", "Installer", NULL);
	dir = g_dir_open(folder, 0, NULL);
	while (dir != NULL && result == ERROR_UNKNOWN_PRODUCT && (name = g_dir_read_name(dir)) != NULL)
	{
		char *path = g_build_filename(folder, name, NULL);
		char *code = g_str_has_suffix(name, ".msi") ? product_code(path) : NULL;
		if (code != NULL && strcmp(code, product) == 0)
			result = copy_out(path, buffer, length);
		g_free(code);
		g_free(path);
	}
	if (dir != NULL)
		g_dir_close(dir);
	g_free(folder);
	return result;
}

/* Any nonzero handle stands for the running install session, whose properties are here the
 * process's environment variables; an unset one is empty, as an unknown property is. */
unsigned int MsiGetProperty(unsigned int install, const char *name, char *buffer, int *length)
{
	if (install == 0)
		return ERROR_INVALID_HANDLE;
	return copy_out(g_getenv(name) != NULL ? g_getenv(name) : "", buffer, length);
}
